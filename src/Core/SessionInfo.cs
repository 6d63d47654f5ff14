using System.Text.Json.Serialization;

namespace WindowsClient.Console.Core;

/// <summary>Enregistrement d'une session de travail (active, expirée après inactivité, ou terminée).</summary>
public sealed class SessionInfo
{
    public required string Id { get; set; }

    public DateTime StartedAt { get; set; }

    public DateTime LastActivityAt { get; set; }

    public DateTime? EndedAt { get; set; }

    // Nom seul du journal (pas le chemin absolu).
    public string? JournalFile { get; set; }

    // Nom du journal : le slot s'il est renseigné, sinon dérivé de l'id.
    public string JournalFileName() => JournalFile is { Length: > 0 } ? JournalFile : Id + ".jsonl";

    // now passé en argument : testable/déterministe.
    public SessionStateEnum State(int inactivityMinutes, DateTime now)
    {
        // Ended takes precedence over Expired. The comparison is strict, so exactly
        // inactivityMinutes of idle time still counts as Active. A value of 0 expires the session
        // after any elapsed time.
        return
            EndedAt is not null ? SessionStateEnum.Ended
            : (now - LastActivityAt) > TimeSpan.FromMinutes(inactivityMinutes) ? SessionStateEnum.Expired
            : SessionStateEnum.Active;
    }
}
