/*
 * Handles the local work-session subcommands: `Run` checks that a subcommand was given and loads
 * the app config and session store. It reads the inactivity delay once and dispatches to `Start`,
 * `End`, `Current` or `List`, which all work on the same loaded store. `Start` creates a session
 * and prints its id. `End` resolves an explicit id or the active session, and treats an absent or
 * already ended session as success. `Current` and `List` print text or JSON, deriving each
 * session's state from the inactivity delay and the current UTC time.
 */
using System.Text.Json.Serialization;
using WindowsClient.Console.Core;

namespace WindowsClient.Console.Commands;

/// <summary>
/// Gestion des sessions de travail locales du client (mirarel-local, 9.1.2) : un humain lance
/// <c>session start</c> une fois, les commandes suivantes rattachent leurs événements à cette
/// session. Les sessions vivent par-delà la revalidation source des politiques (9.1.3) — ce n'est
/// pas une création de politiques. Piloté par le skill tant que l'humain ne l'appelle pas lui-même.
/// </summary>
public static class SessionCommand
{
    /// <summary>
    /// The first argument picks the subcommand and the remaining arguments go to it; an empty list
    /// or an unknown subcommand raises a usage error.
    /// </summary>
    public static int Run(IReadOnlyList<string> args, string configDirectory)
    {
        if (args.Count == 0)
        {
            throw new CliException((int)ExitCode.UsageError,
                "sous-commande session manquante (start, end, current, list).");
        }

        // A disabled store only produces a warning; the subcommand still runs against it.
        if (SessionStore.Disabled)
        {
            Terminal.Diagnostic(
                "inscription locale des sessions désactivée (--no-sessions ou WINDOWSCLIENT_NO_SESSIONS=1)" +
                " — aucune donnée n'est persistée.");
        }

        var appConfig = AppConfigStore.Load(configDirectory);
        var sessionStore = SessionStore.Load();
        // Read once and passed down, so active/expired is judged with the same threshold by every
        // subcommand.
        int inactivity = appConfig.Config.Defaults.SessionInactivityMinutes;

        string subcommand = args[0];
        // `current` and `list` only look for `--json` in these arguments; any others are ignored.
        var rest = args.Skip(1).ToList();

        return subcommand switch
        {
            "start" => Start(sessionStore, rest),
            "end" => End(sessionStore, rest, inactivity),
            "current" => Current(sessionStore, rest.Contains("--json"), inactivity),
            "list" => List(sessionStore, rest.Contains("--json"), inactivity),
            _ => throw new CliException((int)ExitCode.UsageError, "sous-commande session inconnue : " + subcommand),
        };
    }

    private static int Start(SessionStore store, IReadOnlyList<string> args)
    {
        if (args.Count > 1)
        {
            throw new CliException((int)ExitCode.UsageError, "usage : session start [<id>]");
        }

        // Passes null when no id is given, leaving the choice of id to the store.
        SessionInfo session = store.Create(args.Count == 1 ? args[0] : null, explicitStart: true);
        // Only the id goes to standard output so a caller can capture it; the readable message
        // goes to the diagnostic stream.
        Terminal.Out(session.Id);
        Terminal.Diagnostic($"session démarrée : {session.Id}");
        return (int)ExitCode.Success;
    }

    private static int End(SessionStore store, IReadOnlyList<string> args, int inactivityMinutes)
    {
        if (args.Count > 1)
        {
            throw new CliException((int)ExitCode.UsageError, "usage : session end [<id>]");
        }

        SessionInfo? session;
        // An explicit id is looked up whatever its state; without one only the active session is
        // considered.
        if (args.Count == 1)
        {
            session = store.Find(args[0]);
            if (session is null)
            {
                // Informatif, pas d'erreur bloquante : mettre fin à une session inexistante (déjà
                // nettoyée, id erroné) ne doit pas faire échouer un skill idempotent.
                Terminal.Diagnostic($"session inconnue : {args[0]} — rien à terminer.");
                return (int)ExitCode.Success;
            }
        }
        else
        {
            // Fin implicite : la session active courante.
            session = store.FindActive(inactivityMinutes);
            if (session is null)
            {
                Terminal.Diagnostic("aucune session active — rien à terminer.");
                return (int)ExitCode.Success;
            }
        }

        // Ending twice returns success without calling `store.End` again.
        if (session.EndedAt is not null)
        {
            Terminal.Diagnostic($"la session {session.Id} est déjà terminée.");
            return (int)ExitCode.Success;
        }

        store.End(session);
        Terminal.Diagnostic($"session terminée : {session.Id}");
        return (int)ExitCode.Success;
    }

    private static int Current(SessionStore store, bool json, int inactivityMinutes)
    {
        SessionInfo? active = store.FindActive(inactivityMinutes);
        if (json)
        {
            // With no active session the JSON output is the literal `null`, so the output stays
            // parseable JSON.
            Terminal.Out(active is null
                ? "null"
                : System.Text.Json.JsonSerializer.Serialize(ToView(active, inactivityMinutes), JsonDefaults.Output));
            return (int)ExitCode.Success;
        }

        if (active is null)
        {
            Terminal.Out("(aucune session active)");
            return (int)ExitCode.Success;
        }

        // Expiry is last activity plus the delay. With activity at 10:00, 30 minutes and now
        // 10:12:30, 17.5 minutes remain and the ceiling shows 18. An overdue session is clamped to
        // 0.
        TimeSpan remaining = active.LastActivityAt.AddMinutes(inactivityMinutes) - DateTime.UtcNow;
        Terminal.Out($"session    : {active.Id}");
        Terminal.Out($"début      : {active.StartedAt:yyyy-MM-ddTHH:mm:ssZ}");
        Terminal.Out($"activité   : {active.LastActivityAt:yyyy-MM-ddTHH:mm:ssZ}");
        Terminal.Out($"expiration : dans {Math.Max(0, (int)Math.Ceiling(remaining.TotalMinutes))} min");
        return (int)ExitCode.Success;
    }

    private static int List(SessionStore store, bool json, int inactivityMinutes)
    {
        // Every stored session is listed, whatever its state, with the most recent activity first.
        var all = store.Sessions.OrderByDescending(s => s.LastActivityAt).ToList();
        if (json)
        {
            // In JSON mode an empty store yields an empty array rather than the text placeholder.
            Terminal.Out(System.Text.Json.JsonSerializer.Serialize(all.Select(s => ToView(s, inactivityMinutes)).ToList(),
                JsonDefaults.Output));
            return (int)ExitCode.Success;
        }

        if (all.Count == 0)
        {
            Terminal.Out("(aucune session)");
            return (int)ExitCode.Success;
        }

        // Taken once so every row's state is judged against the same instant.
        DateTime now = DateTime.UtcNow;
        foreach (SessionInfo session in all)
        {
            string state = session.State(inactivityMinutes, now).ToString().ToLowerInvariant();
            // The state is left-aligned in seven characters, the length of "expired", so the
            // columns line up.
            Terminal.Out($"{session.Id}  {state,-7}  activité : {session.LastActivityAt:yyyy-MM-ddTHH:mm:ssZ}");
        }

        return (int)ExitCode.Success;
    }

    /// <summary>
    /// The JSON view uses lowercase field names, and its state is computed at call time with the
    /// current UTC clock.
    /// </summary>
    private static object ToView(SessionInfo session, int inactivityMinutes) => new
    {
        id = session.Id,
        startedAt = session.StartedAt,
        lastActivityAt = session.LastActivityAt,
        endedAt = session.EndedAt,
        state = session.State(inactivityMinutes, DateTime.UtcNow).ToString().ToLowerInvariant(),
    };
}
