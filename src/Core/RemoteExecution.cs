namespace WindowsClient.Console.Core;

// Resultat d'une execution distante remonte a l'appelant : code de sortie distant (null si aucun code
// recuperable), depassement du delai de la commande, et duree de la commande en millisecondes.

public sealed record RemoteExecution(int? RemoteExitCode, bool TimedOut, long DurationMs);
