using System.Text;

namespace WindowsClient.Console.Core;

/// <summary>
/// Acheminement du texte vers les canaux du CLI : stdout réservé à la charge utile et aux documents
/// (§2.2), stderr aux messages de diagnostic, stdin pour l'entrée de commande.
/// </summary>
public static class Terminal
{
    /// <summary>Écrit une ligne sur la sortie standard (charge utile, document ou rapport).</summary>
    public static void Out(string text) => System.Console.Out.WriteLine(text);

    /// <summary>Écrit une ligne sur l'erreur standard.</summary>
    public static void Error(string text) => System.Console.Error.WriteLine(text);

    /// <summary>
    /// Diagnostic CLI (message OS intercepté, version obsolète, etc.). Une ligne préfixée par le nom du CLI,
    /// jamais sur stdout.
    /// </summary>
    public static void Diagnostic(string message)
    {
        // The fixed prefix lets callers tell CLI diagnostics apart from remote output on stderr.
        System.Console.Error.WriteLine($"windows-client: {message}");
    }

    /// <summary>
    /// Flux binaire de la sortie standard du processus, pour la restitution de fichier (E4) : les octets y
    /// sont écrits tels quels, sans décodage texte. Retourne un flux neuf à chaque appel ; libérer par
    /// <c>using</c>.
    /// </summary>
    public static Stream StandardOutput() => System.Console.OpenStandardOutput();

    /// <summary>
    /// Flux binaire de l'erreur standard du processus. Retourne un flux neuf à chaque appel ; libérer par
    /// <c>using</c>.
    /// </summary>
    public static Stream StandardError() => System.Console.OpenStandardError();

    /// <summary>
    /// Entrée de commande : le texte lu sur l'entrée standard (options <c>--…-stdin</c>). Échec (rien de
    /// redirigé, vide) : 252 (§23.6). BOM en tête et retours à la ligne de fin sont retirés.
    /// </summary>
    public static string ReadFromStdin(string label, string? hint = null)
    {
        // An interactive console is refused up front rather than blocking on a read that would
        // wait for keyboard input.
        if (!System.Console.IsInputRedirected)
        {
            throw new CliException(ExitCodes.ClientError,
                $"{label} attendu sur l'entrée standard{(hint is null ? "" : $" ({hint})")} — rien n'y est redirigé.");
        }

        return DecodeInput(System.Console.OpenStandardInput(), label);
    }

    /// <summary>
    /// Décode une entrée standard : <see cref="UTF8Encoding"/> constructeur nu refuserait l'UTF-16/UTF-32
    /// des éditeurs Windows (Bloc-notes, saisie Out-File nu) — <c>detectEncodingFromByteOrderMarks</c>
    /// bascule le décodeur sur le BOM quand il y en a un. Surface publique, separee du flux nu pour que
    /// les tests exercent le comportement reel (BOM multi-octets, retours a la ligne de fin, charge
    /// utile vide apres nettoyage).
    /// </summary>
    public static string DecodeInput(Stream input, string label)
    {
        // The UTF-8 fallback applies only when no BOM is present; UTF-16 and UTF-32 BOMs switch
        // the decoder.
        using var reader = new StreamReader(input, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false),
            detectEncodingFromByteOrderMarks: true);
        // TrimStart removes a BOM the decoder left as a character; only trailing CR/LF are
        // trimmed, so leading blank lines and trailing spaces remain.
        var text = reader.ReadToEnd().TrimStart('\uFEFF').TrimEnd('\r', '\n');
        // Input made only of line breaks is empty after trimming and is refused like an empty
        // stream.
        if (text.Length == 0)
        {
            throw new CliException(ExitCodes.ClientError, $"{label} vide reçu sur stdin.");
        }

        return text;
    }
}
