/*
 * Entry point of the CLI: Main forces UTF-8 console output, calls Run, and turns any exception
 * into an exit code, a CliException giving its own code and anything else giving 1. Run first
 * pulls the global options out of the arguments, resolves the configuration directory and the
 * session switch, answers help, version and readme directly, then hands the remaining arguments to
 * one of the five subcommands. Errors are always reported through Terminal.Diagnostic and, when
 * --json appears before --, repeated on the output channel as a JSON object holding the exit code
 * and the message.
 */
using System.Reflection;
using System.Text.Json;
using WindowsClient.Console.Commands;
using WindowsClient.Console.Core;

namespace WindowsClient.Console;

/// <summary>
/// Programme CLI <c>windows-client</c> (spec §13–§19) : exécution de
/// commandes PowerShell distantes et upload de fichiers sur des hôtes
/// Windows (WinRM / OpenSSH) sous politique d'autorisation.
/// Codes de sortie : 0 succès · 1-249 exec (code distant) · 250 config ·
/// 251 timeout · 252 usage · 253 consentement · 254 policy · 255 transfert.
/// </summary>
public static class Program
{
    public static int Main(string[] args)
    {
        // Windows PowerShell 5.1 décode la sortie console du client MI avec
        // la page de code OEM (cp850) : les caractères UTF-8 le sont deux
        // fois. UTF-8 ici contourne ce défaut hôte ; le CLI suppose pour ses
        // propres entrées sorties une console UTF-8 (spec 19, INV-14).
        try
        {
            // Assigning OutputEncoding can throw depending on the console; the failure is
            // swallowed so the command still runs with the default encoding.
            System.Console.OutputEncoding = System.Text.Encoding.UTF8;
        }
        catch
        {
            /* Console non redirigée ou message d'erreur : défaut conservé. */
        }

        try
        {
            return Run(args);
        }
        catch (CliException e)
        {
            // E-04 / spec §19 : avec --json, une erreur N'EST PAS un stdout
            // vide ; elle est signalée en JSON (code de sortie et message).
            // Sans --json, seul le texte libre sur stderr.
            Terminal.Diagnostic(e.Message);
            // The JSON copy is decided from the raw args, so it is produced even when the failure
            // came from parsing the global options themselves.
            EmitErrorJson(args, e.ExitCode, e.Message);
            return e.ExitCode;
        }
        catch (Exception e)
        {
            Terminal.Diagnostic("erreur inattendue : " + e.Message);
            // An unexpected exception exits with 1, a value that also lies in the range used to
            // propagate a remote exec exit code.
            EmitErrorJson(args, 1, "erreur inattendue : " + e.Message);
            return 1;
        }
    }

    private static void EmitErrorJson(string[] args, int exitCode, string message)
    {
        if (!JsonRequested(args))
        {
            return;
        }
        // Anonymous payload nested under Result; the property names written depend on the naming
        // policy held by JsonDefaults.Output.
        var payload = new { Result = new { ExitCode = exitCode, Error = message } };
        Terminal.Out(JsonSerializer.Serialize(payload, JsonDefaults.Output));
    }

    /// <summary>
    /// Scans only up to the first --, so a --json that belongs to the remote command is ignored:
    /// exec --host a -- echo --json returns false.
    /// </summary>
    private static bool JsonRequested(string[] args)
    {
        foreach (string argument in args)
        {
            if (argument == "--")
            {
                break; // tout ce qui suit est la commande distante
            }
            if (argument == "--json")
            {
                return true;
            }
        }
        return false;
    }

    private static int Run(string[] args)
    {
        (string? configOverride, string? sessionOverride, bool disableSessions, List<string> remaining) =
            ExtractGlobalOptions(args);
        // Resolve runs before any store is loaded because it records whether the default directory
        // was chosen, which ResolveReadFile checks to allow its fallback to the executable's
        // directory.
        string configDirectory = ConfigDirectory.Resolve(configOverride);
        SessionStore.Disabled = disableSessions || SessionStore.DisabledByEnvironment();

        // Only the first remaining argument is tested, so --help placed after a subcommand reaches
        // that subcommand instead.
        if (remaining.Count == 0 || remaining[0] is "--help" or "-h" or "help")
        {
            PrintHelp();
            return ExitCodes.Success;
        }
        if (remaining[0] is "--version" or "-v")
        {
            Terminal.Out("windows-client " + ResolveVersion());
            return ExitCodes.Success;
        }
        if (remaining[0] is "--readme" or "readme")
        {
            Terminal.Out(EmbeddedReadme.Load());
            return ExitCodes.Success;
        }

        string command = remaining[0];
        List<string> rest = remaining.Skip(1).ToList();

        // policy and host do not take the session id, but an explicit --session is still checked
        // against the session store so a bad id fails here; the resolved session itself is
        // discarded.
        if (sessionOverride is not null && command is "policy" or "host")
        {
            SessionStore.Load().ResolveExplicit(sessionOverride); // valide l'id (E04)
        }

        return command switch
        {
            "exec" => ExecCommand.Run(rest, configDirectory, sessionOverride),
            "upload" => UploadCommand.Run(rest, configDirectory, sessionOverride),
            "policy" => PolicyCommand.Run(rest, configDirectory),
            "host" => HostCommand.Run(rest, configDirectory),
            "session" => SessionCommand.Run(rest, configDirectory),
            _ => throw new CliException(ExitCodes.ClientError, "commande inconnue : " + command + " (voir `windows-client --help`)"),
        };
    }

    private static string ResolveVersion()
    {
        Assembly assembly = Assembly.GetExecutingAssembly();
        string? informational = assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion;
        if (!string.IsNullOrEmpty(informational))
        {
            int cut = informational.IndexOf('+');
            return cut < 0 ? informational : informational[..cut];
        }
        return assembly.GetName().Version?.ToString(3) ?? "0.0.0";
    }

    /// <summary>
    /// Global options are recognised at any position before --, including after the subcommand, and
    /// a repeated option keeps its last value. Example: exec --host a --config-dir d -- ls yields
    /// config directory d and remaining exec, --host, a, --, ls.
    /// </summary>
    private static (string? ConfigDirectory, string? SessionId, bool DisableSessions, List<string> Remaining)
        ExtractGlobalOptions(string[] args)
    {
        string? configDirectory = null;
        string? sessionId = null;
        bool disableSessions = false;
        List<string> remaining = [];
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--")
            {
                // Skip(i) keeps the -- itself, so subcommands still see where the remote command
                // starts, and global flags written after it stay part of that command.
                remaining.AddRange(args.Skip(i));
                break;
            }
            if (args[i] == "--config-dir")
            {
                if (i + 1 >= args.Length)
                {
                    throw new CliException(ExitCodes.ClientError, "valeur manquante pour --config-dir.");
                }
                // The pre-increment consumes the value so the loop does not read it as another
                // option; the value is taken as is, even if it starts with --.
                configDirectory = args[++i];
            }
            else if (args[i] == "--session")
            {
                if (i + 1 >= args.Length)
                {
                    throw new CliException(ExitCodes.ClientError, "valeur manquante pour --session.");
                }
                sessionId = args[++i];
            }
            else if (args[i] == "--no-sessions")
            {
                disableSessions = true;
            }
            else
            {
                remaining.Add(args[i]);
            }
        }
        return (configDirectory, sessionId, disableSessions, remaining);
    }

    private static void PrintHelp()
    {
        Terminal.Out("""
            windows-client — exécution de commandes PowerShell distantes et upload de fichiers (WinRM / OpenSSH) sous politique d'autorisation

            Usage :
              windows-client exec  --host <alias> [--timeout <sec>] [--json] [--once] (-- <commande…> | --command-stdin)
              windows-client upload --host <alias> [--json] <chemin-local> <chemin-distant>
              windows-client policy check (<commande> | --command-stdin)
              windows-client policy allow (<motif> | --pattern-stdin)
              windows-client policy deny  (<motif> | --pattern-stdin)
              windows-client policy allow-upload (<motif-distant> | --pattern-stdin)
              windows-client policy remove (<motif> | --pattern-stdin)
              windows-client policy list [--json]
              windows-client host add <alias> [--type winrm] --host <fqdn|ip> --user <utilisateur> --password-stdin [--port <n>] [--ssl] [--auth <negotiate|basic>]
              windows-client host add <alias> --type openssh --host <fqdn|ip> --user <utilisateur> --key <chemin> [--passphrase-stdin] [--port <n>] [--shell <powershell|pwsh>]
              windows-client host add <alias> --type openssh --host <fqdn|ip> --user <utilisateur> --password-stdin [--port <n>] [--shell <powershell|pwsh>]
              windows-client host remove <alias>
              windows-client host list [--json]
              windows-client host test <alias>
              windows-client session start [<id>]
              windows-client session end [<id>]
              windows-client session current [--json]
              windows-client session list [--json]
              windows-client --version | --readme | --help

            Options globales :
              --config-dir <chemin>   répertoire de configuration (sinon WINDOWSCLIENT_HOME,
                                      sinon ./.windows-client — local au projet ; en lecture
                                      seule, repli sur les fichiers livrés à côté du binaire).
                                      Les journaux (sessions et debug) vont dans
                                      .log/windows-client/ du répertoire de travail.
              --session <id>          session à utiliser ; créée automatiquement si
                                      l'id n'existe pas (expire après 10 min d'inactivité)
              --no-sessions           désactive l'inscription locale des sessions (index
                                      et journaux) ; équivaut à WINDOWSCLIENT_NO_SESSIONS=1

            Guillemets doubles — lire une commande ou un motif sur stdin :
              Windows PowerShell 5.1 SUPPRIME les guillemets doubles d'un argument
              passé à un exécutable natif, avant que celui-ci ne démarre : la
              commande arrive amputée et peut rester valide en changeant de cible.
              Dès qu'une commande ou un motif contient `"`, le passer sur stdin —
              seul canal qu'aucun shell ne réécrit :
                @'
                Get-ScheduledTask | Where-Object { $_.TaskName -like "*ocker*" }
                '@ | windows-client exec --host srv01 --command-stdin
              Les guillemets simples traversent intacts. Bash/Git Bash échappent
              correctement : l'argument y suffit.

            Codes de sortie :
              0        succès (exec : code distant 0 ; upload : transfert effectué)
              1-249    exec : code de sortie distant (propagé)
              250      erreur de configuration      251  délai dépassé
              252      erreur d'usage               253  autorisation utilisateur requise
              254      refusée par la politique     255  erreur de connexion ou de transfert
            """);
    }
}
