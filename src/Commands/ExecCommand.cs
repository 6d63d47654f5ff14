/*
 * Runs one PowerShell command on a configured host, taking the command either from the arguments
 * after `--` or from stdin. The policy is checked before credentials are loaded, so a denied or
 * uncovered command returns without touching the credential store or the remote host. Allowed
 * commands, and uncovered ones run with --once, are executed remotely. Each stdout/stderr chunk
 * goes to a capped log buffer, to a capped JSON buffer in JSON mode, and otherwise to the live
 * terminal. Each outcome after evaluation is logged through SessionLogger and, with --json,
 * printed as one ExecutionResult.
 */
using WindowsClient.Console.Core;

namespace WindowsClient.Console.Commands;

public static class ExecCommand
{
    // exec --host H [--command-stdin] [--timeout S] [--json] [--once] [-- <commande…>] — politique
    // d'abord (deny/unknown = exit 254/253, aucune authentification déclenchée), puis exécution ;
    // exit distant si le processus a tourné (251 : délai d'inactivité dépassé).
    public static int Run(IReadOnlyList<string> args, string configDirectory, string? sessionId)
    {
        // A null timeoutSeconds means the configured default is used later; a null commandArgs
        // means `--` never appeared.
        string? host = null;
        int? timeoutSeconds = null;
        bool json = false, once = false, commandStdin = false;
        List<string>? commandArgs = null;

        for (int i = 0; i < args.Count; i++)
        {
            switch (args[i])
            {
                case "--host":
                    host = NextValue(args, ref i, "--host");
                    break;
                case "--command-stdin":
                    commandStdin = true;
                    break;
                case "--timeout":
                    // Non-numeric values such as "5s" and negative values are rejected, while 0 is
                    // accepted.
                    string raw = NextValue(args, ref i, "--timeout");
                    if (!int.TryParse(raw, out int secs) || secs < 0)
                        throw new CliException(ExitCodes.ClientError,
                            "valeur de --timeout invalide : " + raw + " (secondes ≥ 0 ; 0 = illimité).");
                    timeoutSeconds = secs;
                    break;
                case "--json":
                    json = true;
                    break;
                case "--once":
                    once = true;
                    break;
                case "--":
                    // Everything after `--` is kept verbatim, even text that looks like an option:
                    // `-- Get-Item --json` keeps "--json" as part of the command. Setting i to
                    // args.Count ends the loop.
                    commandArgs = args.Skip(i + 1).ToList();
                    i = args.Count;
                    break;
                default:
                    throw new CliException(ExitCodes.ClientError, "option inconnue pour exec : " + args[i]);
            }
        }

        if (host is null)
            throw new CliException(ExitCodes.ClientError, "option --host requise.");
        // A bare trailing `--` yields an empty list rather than null. It still conflicts with
        // --command-stdin here, and without stdin it is caught by the next check.
        if (commandStdin && commandArgs is not null)
            throw new CliException(ExitCodes.ClientError, "--command-stdin et `-- <commande…>` s'excluent : choisir une seule source.");
        if (!commandStdin && (commandArgs is null || commandArgs.Count == 0))
            throw new CliException(ExitCodes.ClientError, "commande manquante — la commande PowerShell distante suit `--`, ou arrive sur stdin avec --command-stdin.");

        // Arguments are joined with single spaces, so `-- Get-Process -Name x` becomes
        // "Get-Process -Name x" and any shell quoting is not restored.
        string command = commandStdin
            ? Terminal.ReadFromStdin("commande PowerShell")!
            : string.Join(' ', commandArgs!);

        AppConfigStore configStore = AppConfigStore.Load(configDirectory);
        PolicyStore policyStore = PolicyStore.Load(configDirectory);
        HostConfig hostConfig = configStore.GetHost(host);
        SessionStore sessions = SessionStore.Load();
        // The session is resolved before the policy check so that denied and unknown outcomes can
        // be logged against it too.
        SessionInfo session = sessions.Resolve(sessionId, configStore.Config.Defaults.SessionInactivityMinutes);
        PolicyEvaluation evaluation = PolicyEvaluator.Evaluate(policyStore, command);

        if (evaluation.Decision == PolicyDecisionEnum.Deny)
        {
            ReportBlockedSegments(evaluation);
            Terminal.Diagnostic("commande refusée par la politique (deny : " + evaluation.MatchedRule + ").");
            EmitResultJson(json, host, command, evaluation, null, "", "", false, 0, false);
            SessionLogger.LogExec(session, host, command, PolicyDecisionEnum.Deny, once, null, 0, false, "", "", false);
            return ExitCodes.PolicyDenied;
        }
        // Unknown is refused only without --once. Allow, and Unknown with --once, fall through to
        // execution.
        if (evaluation.Decision == PolicyDecisionEnum.Unknown && !once)
        {
            ReportBlockedSegments(evaluation);
            Terminal.Diagnostic("commande non couverte par la politique (unknown).");
            Terminal.Diagnostic("demandez l'autorisation à l'utilisateur puis :");
            foreach (string suggestion in PolicyCommand.SuggestRules(command))
                Terminal.Diagnostic("  " + suggestion);
            Terminal.Diagnostic("  windows-client exec --once …            # autoriser une seule fois");
            EmitResultJson(json, host, command, evaluation, null, "", "", false, 0, false);
            SessionLogger.LogExec(session, host, command, PolicyDecisionEnum.Unknown, once, null, 0, false, "", "", false);
            return ExitCodes.PolicyUnknown;
        }
        // Reaching this branch with Unknown implies --once was given.
        if (evaluation.Decision == PolicyDecisionEnum.Unknown)
            Terminal.Diagnostic("exécution ponctuelle (--once) : la décision n'est pas persistée.");

        // For example, `--timeout 30` gives a 30-second window, measured as time without server
        // output (see the message below), not as total run time.
        TimeSpan idleWindow = TimeSpan.FromSeconds(timeoutSeconds ?? configStore.Config.Defaults.TimeoutSeconds);
        // Log buffers are filled in every mode. JSON buffers exist only with --json, and the
        // terminal streams only without it, so JSON output is never mixed with raw command output.
        var logStdout = new CappedBuffer(CappedBuffer.SessionLogMaxBytes);
        var logStderr = new CappedBuffer(CappedBuffer.SessionLogMaxBytes);
        CappedBuffer? resultStdout = json ? new CappedBuffer(CappedBuffer.JsonOutputMaxBytes) : null;
        CappedBuffer? resultStderr = json ? new CappedBuffer(CappedBuffer.JsonOutputMaxBytes) : null;
        Stream? standardOutput = json ? null : Terminal.StandardOutput();
        Stream? standardError = json ? null : Terminal.StandardError();

        // Credentials are loaded only once the policy has let the command through.
        HostCredential credential = CredentialStore.Load(configDirectory).Require(host);
        RemoteExecution execution = RemoteExecutor.Execute(host, hostConfig, credential, configStore, command, idleWindow,
            (buffer, count) =>
            {
                logStdout.Write(buffer, count);
                resultStdout?.Write(buffer, count);
                standardOutput?.Write(buffer, 0, count);
                // Flushing each chunk makes remote output appear as it arrives rather than at the
                // end.
                standardOutput?.Flush();
            },
            (buffer, count) =>
            {
                logStderr.Write(buffer, count);
                resultStderr?.Write(buffer, count);
                standardError?.Write(buffer, 0, count);
                standardError?.Flush();
            },
            out long connectMs);
        // Logging happens before timeout handling, so timed-out runs are recorded too. The
        // truncation flag is set if either stream overflowed its cap.
        SessionLogger.LogExec(session, host, command, evaluation.Decision, once, execution.RemoteExitCode,
            execution.DurationMs, execution.TimedOut, logStdout.Text(), logStderr.Text(),
            logStdout.Truncated || logStderr.Truncated);
        // The session is touched only after a remote run, not on the deny or unknown paths.
        sessions.Touch(session);

        if (execution.TimedOut)
        {
            Terminal.Diagnostic($"aucune sortie du serveur depuis {idleWindow.TotalSeconds:0} s — délai d'inactivité dépassé, exécution interrompue. " +
                                "Augmentez --timeout (0 = illimité) pour un script plus long.");
            EmitResultJson(json, host, command, evaluation, null,
                resultStdout?.Text() ?? "", resultStderr?.Text() ?? "",
                (resultStdout?.Truncated ?? false) || (resultStderr?.Truncated ?? false), execution.DurationMs, true);
            return 251;
        }

        // A missing exit code is treated as 1 for the process exit, while the JSON result still
        // reports it as null.
        int remote = execution.RemoteExitCode ?? 1;
        if (execution.RemoteExitCode is null)
            Terminal.Diagnostic("le serveur n'a pas retourné de code de sortie (commande interrompue ?).");
        EmitResultJson(json, host, command, evaluation, execution.RemoteExitCode,
            resultStdout?.Text() ?? "", resultStderr?.Text() ?? "",
            (resultStdout?.Truncated ?? false) || (resultStderr?.Truncated ?? false), execution.DurationMs, false);
        return ExitCodes.ClampRemote(remote);
    }

    /// <summary>
    /// For a single-segment command this lists nothing. Otherwise each segment not allowed is
    /// listed, e.g. "segment `x` → deny (règle : r)".
    /// </summary>
    private static void ReportBlockedSegments(PolicyEvaluation evaluation)
    {
        if (evaluation.Segments.Count <= 1)
            return;
        foreach (SegmentEvaluation segment in evaluation.Segments.Where(s => s.Decision != PolicyDecisionEnum.Allow))
            Terminal.Diagnostic("segment `" + segment.Segment + "` → " + segment.Decision.ToString().ToLowerInvariant()
                                + (segment.MatchedRule is null ? "" : " (règle : " + segment.MatchedRule + ")"));
    }

    /// <summary>
    /// Does nothing unless --json was given. The result is serialized with JsonDefaults.Output and
    /// written through Terminal.Out.
    /// </summary>
    private static void EmitResultJson(bool json, string host, string command, PolicyEvaluation evaluation,
        int? remoteExitCode, string stdout, string stderr, bool truncated, long durationMs, bool timedOut)
    {
        if (!json)
            return;
        Terminal.Out(System.Text.Json.JsonSerializer.Serialize(
            new ExecutionResult(host, command, evaluation.Decision, evaluation.MatchedRule,
                remoteExitCode, stdout, stderr, truncated, durationMs, timedOut),
            JsonDefaults.Output));
    }

    /// <summary>
    /// Advances index by reference so the caller's loop skips the consumed value. The value is not
    /// checked, so `--host --json` sets host to "--json".
    /// </summary>
    private static string NextValue(IReadOnlyList<string> args, ref int index, string option)
    {
        if (index + 1 >= args.Count)
            throw new CliException(ExitCodes.ClientError, "valeur manquante pour " + option + ".");
        index++;
        return args[index];
    }
}
