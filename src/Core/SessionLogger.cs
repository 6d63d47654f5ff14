/*
 * Appends one compact JSON line per session event to that session's journal file. Each public
 * method packs its fields into an anonymous object. Append serializes it, puts type, time and
 * sessionId first and writes the line. Nothing is written when sessions are disabled or no session
 * is given.
 */
using System.Text.Json;

namespace WindowsClient.Console.Core;

/// <summary>
/// Journal JSON Lines d'une session (<c>SessionStore.SessionsDirectory/&lt;journal&gt;</c>) : une ligne par
/// événement. Rien n'est écrit sessions désactivées, ni sans session.
/// </summary>
public static class SessionLogger
{
    public static void LogStarted(SessionInfo session, bool explicitStart) =>
        Append(session, SessionEventTypeEnum.SessionStarted, new { explicitStart });

    public static void LogEnded(SessionInfo session) =>
        Append(session, SessionEventTypeEnum.SessionEnded, new { });

    public static void LogExec(SessionInfo? session, string host, string command, PolicyDecisionEnum decision, bool once,
        int? remoteExitCode, long durationMs, bool timedOut, string stdout, string stderr, bool truncated) =>
        Append(session, SessionEventTypeEnum.Exec,
            new { host, command, decision, once, remoteExitCode, durationMs, timedOut, stdout, stderr, truncated });

    public static void LogTransfer(SessionInfo? session, string host, string localPath, string remotePath,
        PolicyDecisionEnum decision, string? rule, FileMetadata? file, long durationMs) =>
        Append(session, SessionEventTypeEnum.Transfer,
            new { host, localPath, remotePath, decision, rule, file, durationMs });

    private static void Append(SessionInfo? session, SessionEventTypeEnum type, object values)
    {
        // LogStarted and LogEnded require a non-null session, so only LogExec and LogTransfer can
        // reach the null case.
        if (SessionStore.Disabled || session is null)
        {
            return;
        }

        // The anonymous object becomes a JsonObject whose properties keep their declared order,
        // after the three inserted ones.
        var line = JsonSerializer.SerializeToNode(values, JsonDefaults.Output)!.AsObject();
        // The enum is serialized with the same options, so its text comes from the JsonDefaults
        // converter; the tests expect values such as session_started and exec.
        line.Insert(0, "type", JsonSerializer.SerializeToNode(type, JsonDefaults.Output));
        line.Insert(1, "time", DateTime.UtcNow);
        line.Insert(2, "sessionId", session.Id);
        // The sessions directory is created on each append, so the first event of a session also
        // creates the journal.
        Directory.CreateDirectory(SessionStore.SessionsDirectory);
        File.AppendAllText(Path.Combine(SessionStore.SessionsDirectory, session.JournalFileName()),
            line.ToJsonString(JsonDefaults.Output) + Environment.NewLine);
    }
}
