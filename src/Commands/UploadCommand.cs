using System.Text.Json.Serialization;
using WindowsClient.Console.Core;

namespace WindowsClient.Console.Commands;

/// <summary>
/// Chargement gardé côté poste de travail client (5.3) — le pendant de <c>download</c> (5.1) : le
/// skill prépare le fichier localement, puis confie l'écriture distante au client. L'écriture doit
/// être couverte (politique d'upload privilégiée ou liste d'upload, DC-007) avant toute
/// connexion : refus → exit <see cref="ExitCode.UploadNotAllowed"/> sans connexion sortante, rien
/// d'écrit. Sinon l'upload passe par le canal effectif de l'hôte (5.1) — cmd minimal pour WinRM,
/// SCP/SFTP pour OpenSSH — avec le même contrat de sélection de méthode et de parité de
/// fonctionnalités. Le chemin distant suit la règle de chemin portable (5.2) : séparateur
/// `\` ou `/`, slash conclusif = répertoire distant.
/// </summary>
public static class UploadCommand
{
    public static int Run(IReadOnlyList<string> args, string configDirectory, string? sessionId)
    {
        string? hostName = null;
        bool json = false;
        var positional = new List<string>();

        // Options and positional arguments may be mixed in any order. Anything else that starts
        // with '-' is refused rather than taken as a path, so a local path that begins with '-'
        // cannot be given.
        for (int i = 0; i < args.Count; i++)
        {
            switch (args[i])
            {
                case "--host":
                    hostName = NextValue(args, ref i, "--host");
                    break;
                case "--json":
                    json = true;
                    break;
                default:
                    if (args[i].StartsWith('-'))
                    {
                        throw new CliException((int)ExitCode.UsageError, "option inconnue pour upload : " + args[i]);
                    }

                    positional.Add(args[i]);
                    break;
            }
        }

        if (hostName is null)
        {
            throw new CliException((int)ExitCode.UsageError, "option --host requise.");
        }

        if (positional.Count != 2)
        {
            throw new CliException((int)ExitCode.UsageError,
                "usage : upload --host <alias> <chemin-local> <chemin-distant>");
        }

        string localPath = positional[0];
        // The remote path is normalized before the trailing-separator test, so a path ending in
        // '\' or '/' both mean a directory.
        string remotePathArg = RemotePath.Normalize(positional[1]);

        // Le nom local sert à résoudre un destinataire répertoire (slash conclusif) : on juge la
        // couverture sur le fichier écrit, pas sur le répertoire donné.
        string fileName = Path.GetFileName(localPath);
        // A local path ending in a separator has no file name and is refused, since the name is
        // needed to build the evaluated path.
        if (fileName.Length == 0)
        {
            throw new CliException((int)ExitCode.UsageError, "chemin local sans nom de fichier : " + localPath);
        }

        // If the target ends with a separator, coverage is checked on directory plus file name.
        // For example, "C:/in/" with "a.txt" is evaluated as "C:/in/a.txt".
        string evaluatedPath = RemotePath.EndsWithSeparator(remotePathArg)
            ? RemotePath.Combine(remotePathArg, fileName)
            : remotePathArg;

        var appConfig = AppConfigStore.Load(configDirectory);
        var policy = PolicyStore.Load(configDirectory);
        HostConfig host = appConfig.GetHost(hostName);
        var sessionStore = SessionStore.Load();
        // The session is resolved before the policy gate so that a refused upload is still logged
        // against it.
        SessionInfo session = sessionStore.Resolve(sessionId, appConfig.Config.Defaults.SessionInactivityMinutes);

        // Gate des politiques d'abord (DC-007) : une écriture non couverte échoue avant validation
        // d'hôte, chargement de credentials et toute connexion sortante.
        (PolicyDecisionEnum policyDecision, string? policyRule) = policy.EvaluateUpload(evaluatedPath);
        // Only Allow proceeds. Unknown is refused the same way as Deny. This happens before host
        // validation, before the local file check and before credentials are loaded, so a refusal
        // never opens a connection.
        if (policyDecision != PolicyDecisionEnum.Allow)
        {
            ReportUncovered(evaluatedPath);
            // A refusal still produces JSON output and a log entry, with no matched rule, no file
            // and a duration of 0.
            EmitJson(json, hostName, localPath, evaluatedPath, policyDecision, matchedRule: null, file: null, durationMs: 0);
            SessionLogger.LogTransfer(session, hostName, localPath, evaluatedPath, policyDecision,
                rule: null, file: null, durationMs: 0);
            return (int)ExitCode.UploadNotAllowed;
        }

        host.Validate(hostName);

        if (!File.Exists(localPath))
        {
            throw new CliException((int)ExitCode.ConfigError, "fichier local introuvable : " + localPath);
        }

        HostCredential credential = CredentialStore.Load(configDirectory).Require(hostName);

        // Transport de l'hôte (9.4.2) : SFTP pour OpenSSH, cmd minimal pour WinRM — sélection de
        // méthode, parité de fonctionnalités et résolution de destinataire répertoire (§8) côté
        // OpenSSH inclus.
        TransferResult outcome;
        string destination;
        // Only Openssh takes the SFTP branch. Every other host type goes through WinRM.
        if (host.Type == HostTypeEnum.Openssh)
        {
            using var connection = OpensshRunner.ConnectSftp(hostName, host, credential, appConfig);
            // The host may report the given path as an existing directory even without a trailing
            // slash, so the policy gate runs again on the resolved destination before anything is
            // written.
            destination = OpensshRunner.ResolveDestination(connection, remotePathArg, fileName);
            // Destinataire répertoire ⇒ fichier écrit sous `<dir>/<nom>` : la politique doit
            // couvrir l'effectif, pas le chemin donné (DC-007).
            int? gateFailure = RequireCoveredDestination(policy, session, hostName, localPath, evaluatedPath, destination, json);
            if (gateFailure is not null)
            {
                return gateFailure.Value;
            }

            outcome = OpensshRunner.Upload(connection, hostName, localPath, destination);
            // Disconnect is called only on success. If a refusal or exception ends the method
            // early, the connection is closed only by the using block.
            connection.Disconnect();
        }
        else
        {
            var timeout = TimeSpan.FromSeconds(appConfig.Config.Defaults.TimeoutSeconds);
            using var winrmRunner = WinrmRunner.Create(hostName, host, credential, appConfig);
            destination = winrmRunner.ResolveDestination(remotePathArg, fileName, timeout);
            int? gateFailure = RequireCoveredDestination(policy, session, hostName, localPath, evaluatedPath, destination, json);
            if (gateFailure is not null)
            {
                return gateFailure.Value;
            }

            outcome = winrmRunner.Upload(localPath, destination, timeout);
        }

        // The log and the output record the path the runner actually wrote, along with the rule
        // from the first check.
        SessionLogger.LogTransfer(session, hostName, localPath, outcome.EffectiveRemotePath,
            policyDecision, policyRule, outcome.File, outcome.DurationMs);
        // Activity is touched only after a successful upload. A refusal does not extend the
        // session's inactivity deadline.
        sessionStore.Touch(session);
        if (!json)
        {
            Terminal.Diagnostic($"upload ok : {outcome.EffectiveRemotePath} — {outcome.File.Length} octets, sha256 {outcome.File.Sha256}, {outcome.DurationMs} ms");
        }

        EmitJson(json, hostName, localPath, outcome.EffectiveRemotePath, policyDecision, policyRule, outcome.File, outcome.DurationMs);
        return (int)ExitCode.Success;
    }

    private static int? RequireCoveredDestination(
        PolicyStore policy, SessionInfo? session, string hostAlias, string localPath,
        string evaluatedPath, string destination, bool json)
    {
        // When the resolved destination equals the path already allowed, no second check is
        // needed.
        if (destination == evaluatedPath)
        {
            return null;
        }

        (PolicyDecisionEnum decision, string? rule) = policy.EvaluateUpload(destination);
        if (decision == PolicyDecisionEnum.Allow)
        {
            return null;
        }

        Terminal.Diagnostic($"le chemin distant {evaluatedPath} désigne un répertoire : le fichier serait écrit dans {destination}.");
        ReportUncovered(destination);
        // A refusal here is reported against the resolved destination, not the path as given, so
        // the suggested allow-upload command names the file that would actually be written.
        EmitJson(json, hostAlias, localPath, destination, decision, matchedRule: null, file: null, durationMs: 0);
        SessionLogger.LogTransfer(session, hostAlias, localPath, destination, decision, rule: null, file: null, durationMs: 0);
        return (int)ExitCode.UploadNotAllowed;
    }

    private static void ReportUncovered(string remotePath)
    {
        Terminal.Diagnostic("upload non autorisé par la politique (liste upload) pour le chemin distant : " + remotePath);
        Terminal.Diagnostic("demandez l'autorisation à l'utilisateur puis :");
        // The path is quoted the same way as the policy suggestions, so it can be pasted into PowerShell.
        Terminal.Diagnostic("  windows-client policy allow-upload " + PolicyCommand.SingleQuoted(remotePath) + "   # motif exact ou avec *");
    }

    private static void EmitJson(bool json, string host, string localPath, string remotePath, PolicyDecisionEnum decision,
        string? matchedRule, FileMetadata? file, long durationMs)
    {
        if (!json)
        {
            return;
        }

        Terminal.Out(System.Text.Json.JsonSerializer.Serialize(
            new
            {
                direction = "upload",
                host,
                localPath,
                remotePath,
                policyDecision = decision.ToString().ToLowerInvariant(),
                matchedRule,
                file,
                durationMs,
            }, JsonDefaults.Output));
    }

    private static string NextValue(IReadOnlyList<string> args, ref int index, string option)
    {
        // A trailing option with no value is a usage error, not an index error.
        if (index + 1 >= args.Count)
        {
            throw new CliException((int)ExitCode.UsageError, $"valeur manquante pour {option}.");
        }

        // The value is consumed by advancing the caller's index, so the value is not parsed again
        // as an option.
        return args[++index];
    }
}
