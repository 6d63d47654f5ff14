namespace WindowsClient.Console.Core;

public enum ShellEnum
{
    Powershell,
    Pwsh,
}

public enum HostTypeEnum
{
    Winrm,
    Openssh,
}

public enum AuthMethodEnum
{
    Negotiate,
    Basic,
    PrivateKey,
    Password,
}

/// <summary>Décision de politique pour une demande d'exécution ou de transfert.</summary>
public enum PolicyDecisionEnum
{
    /// <summary>
    /// Any value other than Allow blocks an upload. Unknown counts as a refusal, not a pass.
    /// </summary>
    Allow,
    Unknown,
    Deny,
}

/// <summary>
/// Type d'événement dans le journal JSONL d'une session (mirarel-local, 9.1 / 9.1.2) : ouverture de
/// la session, exécution gardée, transfert gardé.
/// </summary>
public enum SessionEventTypeEnum
{
    /// <summary>
    /// These names are the event types written in the JSONL log. Renaming a member does not change
    /// the log, but changing a name here does.
    /// </summary>
    [System.Text.Json.Serialization.JsonStringEnumMemberName("session_started")]
    SessionStarted,
    [System.Text.Json.Serialization.JsonStringEnumMemberName("exec")]
    Exec,
    [System.Text.Json.Serialization.JsonStringEnumMemberName("transfer")]
    Transfer,
    [System.Text.Json.Serialization.JsonStringEnumMemberName("session_ended")]
    SessionEnded,
}

/// <summary>
/// État d'une session de travail locale, dérivé (9.1.2) : <see cref="Ended"/> si l'événement de fin
/// a été écrit ; sinon <see cref="Active"/> tant que l'activité date de moins que le délai
/// d'inactivité configuré, <see cref="Expired"/> au-delà.
/// </summary>
public enum SessionStateEnum
{
    /// <summary>
    /// Ended takes priority over the inactivity window. An ended session is never reported as
    /// expired.
    /// </summary>
    Active,
    Expired,
    Ended,
}
