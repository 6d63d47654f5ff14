/*
 * Manages the declared remote hosts: `add`, `remove`, `list` and `test`, with both stores loaded
 * before the subcommand is chosen. `add` parses the flags and checks that winrm and openssh
 * options are not mixed. It reads secrets from stdin only after the arguments are accepted, writes
 * the host declaration and its credential, then makes a connection attempt that can only warn.
 * `remove` clears an alias from both stores. `list` prints the declarations. `test` runs a
 * PowerShell version probe through the remote executor and maps the remote exit code to the
 * command's own exit code.
 */
using WindowsClient.Console.Core;

namespace WindowsClient.Console.Commands;

/// <summary>
/// `windows-client host add / remove / list / test` — la gestion des hôtes
/// (RFC-001 §5.2, E10). Le mot de passe et la passphrase arrivent exclusivement sur
/// stdin : jamais d'argument (exposition dans la liste de processus — cf. E02, E05).
/// </summary>
public static class HostCommand
{
    /// <summary>
    /// Test prints this command's trimmed stdout as the PowerShell version and judges success only
    /// by the remote exit code it returns.
    /// </summary>
    private const string ProbeCommand = "$PSVersionTable.PSVersion.ToString()";

    // Les deux formes valides d'`add` : --ssl et --auth (winrm) ou --key, --passphrase-stdin
    // et --shell (openssh) sont refusés sur l'autre sous-syntaxe.
    private const string AddUsage =
        "usage : host add <alias> [--type winrm] --host <fqdn|ip> --user <utilisateur> --password-stdin [--port <n>] [--ssl] [--auth <negotiate|basic>]\n" +
        "        host add <alias> --type openssh --host <fqdn|ip> --user <utilisateur> (--key <chemin> [--passphrase-stdin] | --password-stdin) [--port <n>] [--shell <powershell|pwsh>]";

    /// <summary>
    /// args[0] picks the subcommand and the rest is passed on without it; for example `host test
    /// srv1` gives rest = ["srv1"]. Both stores are loaded for every subcommand, even `list`, which
    /// never reads credentials.
    /// </summary>
    public static int Run(IReadOnlyList<string> args, string configDirectory)
    {
        // An empty argument list fails before either store is loaded.
        if (args.Count == 0)
        {
            throw new CliException(
                ExitCodes.ClientError, "sous-commande host manquante (add, remove, list, test).");
        }

        var config = AppConfigStore.Load(configDirectory);
        var credentials = CredentialStore.Load(configDirectory);
        var rest = args.Skip(1).ToList();

        // For `list`, only the presence of --json anywhere in rest matters; any other token is
        // ignored.
        return args[0] switch
        {
            "add" => Add(config, credentials, rest),
            "remove" => Remove(config, credentials, rest),
            "list" => List(config, rest.Contains("--json")),
            "test" => Test(config, credentials, rest),
            _ => throw new CliException(ExitCodes.ClientError, $"sous-commande host inconnue : {args[0]}"),
        };
    }

    // -----------------------------------------------------------------------
    // add
    // -----------------------------------------------------------------------

    private static int Add(AppConfigStore configStore, CredentialStore credentialStore, IReadOnlyList<string> args)
    {
        string? alias = null;
        string? hostName = null;
        string? userName = null;
        string? keyPath = null;
        // With no --type the host is winrm, so an openssh-only option given without --type is
        // refused by BuildWinrmHost.
        var hostType = HostTypeEnum.Winrm;
        // auth and shell stay null when not given, which lets the cross-transport checks tell an
        // explicit option from a default.
        AuthMethodEnum? auth = null;
        ShellEnum? shell = null;
        var useSsl = false;
        var passphraseFromStdin = false;
        var passwordFromStdin = false;
        int? port = null;

        // Tokens are read in order. A repeated option keeps its last value, and a repeated flag
        // has no further effect.
        for (var i = 0; i < args.Count; i++)
        {
            switch (args[i])
            {
                case "--type":
                    {
                        // NextValue moves i onto the value, so the value is never read again as an
                        // alias or an option.
                        var value = NextValue(args, ref i, "--type");
                        // Matching is case-insensitive, but the error message shows the value as
                        // typed.
                        hostType = value.ToLowerInvariant() switch
                        {
                            "winrm" => HostTypeEnum.Winrm,
                            "openssh" => HostTypeEnum.Openssh,
                            _ => throw new CliException(
                                ExitCodes.ClientError, $"valeur de --type invalide : {value} (winrm ou openssh)."),
                        };
                        break;
                    }

                case "--host":
                    hostName = NextValue(args, ref i, "--host");
                    break;
                case "--user":
                    userName = NextValue(args, ref i, "--user");
                    break;
                case "--key":
                    keyPath = NextValue(args, ref i, "--key");
                    break;
                case "--ssl":
                    useSsl = true;
                    break;

                case "--auth":
                    {
                        var value = NextValue(args, ref i, "--auth");
                        auth = value.ToLowerInvariant() switch
                        {
                            "negotiate" => AuthMethodEnum.Negotiate,
                            "basic" => AuthMethodEnum.Basic,
                            _ => throw new CliException(
                                ExitCodes.ClientError, $"valeur de --auth invalide : {value} (negotiate ou basic)."),
                        };
                        break;
                    }

                case "--shell":
                    {
                        var value = NextValue(args, ref i, "--shell");
                        shell = value.ToLowerInvariant() switch
                        {
                            "powershell" => ShellEnum.Powershell,
                            "pwsh" => ShellEnum.Pwsh,
                            _ => throw new CliException(
                                ExitCodes.ClientError, $"valeur de --shell invalide : {value} (powershell ou pwsh)."),
                        };
                        break;
                    }

                case "--passphrase-stdin":
                    passphraseFromStdin = true;
                    break;
                case "--password-stdin":
                    passwordFromStdin = true;
                    break;

                case "--port":
                    {
                        var value = NextValue(args, ref i, "--port");
                        // Only 1 to 65535 passes; "0", "65536" and "abc" all end here with
                        // ClientError.
                        if (!int.TryParse(value, out var parsedPort) || parsedPort is <= 0 or > 65535)
                        {
                            throw new CliException(ExitCodes.ClientError, $"valeur de --port invalide : {value}");
                        }

                        port = parsedPort;
                        break;
                    }

                default:
                    // Only the first bare token becomes the alias. A second bare token (`add srv1
                    // srv2`) or any unknown dash option is an error.
                    if (alias is null && !args[i].StartsWith('-'))
                    {
                        alias = args[i];
                    }
                    else
                    {
                        throw new CliException(
                            ExitCodes.ClientError, $"argument inconnu pour host add : {args[i]}");
                    }

                    break;
            }
        }

        // All three are required whatever the transport, so their absence shows the full usage for
        // both forms.
        if (alias is null || hostName is null || userName is null)
        {
            throw new CliException(ExitCodes.ClientError, AddUsage);
        }

        // Each builder gets a single flag saying whether the other transport's options were used,
        // because it does not receive those values itself. --port is accepted by both.
        var (host, credential) = hostType is HostTypeEnum.Openssh
            ? BuildOpensshHost(
                hostName, userName, port, shell, keyPath,
                passphraseFromStdin, passwordFromStdin,
                winrmOptionUsed: useSsl || auth is not null)
            : BuildWinrmHost(
                hostName, userName, port, useSsl, auth, passwordFromStdin,
                openSshOptionUsed: keyPath is not null || passphraseFromStdin || shell is not null);

        // Redeclaring an alias is allowed. The entry is replaced by the newly built object, so
        // this code carries nothing over from the old declaration.
        if (configStore.Config.Hosts.ContainsKey(alias))
        {
            Terminal.Diagnostic($"l'hôte {alias} existe déjà — déclaration et identifiants remplacés.");
        }

        // Reached only after every check and every stdin read has succeeded, so a rejected command
        // leaves the stores unchanged.
        configStore.Config.Hosts[alias] = host;

        // Config avant identifiants : un échec entre les deux laisse une déclaration
        // sans mot de passe, jamais l'inverse.
        configStore.Save();
        credentialStore.Set(alias, credential);

        Terminal.Diagnostic(
            $"hôte enregistré : {alias} → {host.UserName}@{host.HostName}:{host.EffectivePort} " +
            $"({host.Transport}, auth : {host.AuthMethod?.ToString().ToLowerInvariant()})");

        // Called after both writes, with no effect on the result: `add` returns Success whether
        // verification worked or not.
        VerifyBestEffort(alias, host, credential, configStore);
        return ExitCodes.Success;
    }

    /// <summary>`host add` du transport winrm (RFC-001 §5.2.1) — transport E16.</summary>
    private static (HostConfig Host, HostCredential Credential) BuildWinrmHost(
        string hostName, string userName, int? port, bool useSsl,
        AuthMethodEnum? auth, bool passwordFromStdin, bool openSshOptionUsed)
    {
        // Rejects --key, --passphrase-stdin and --shell on a winrm host before stdin is read.
        if (openSshOptionUsed)
        {
            throw new CliException(
                ExitCodes.ClientError, "--key, --passphrase-stdin et --shell sont réservés au type openssh (--type openssh).");
        }

        if (!passwordFromStdin)
        {
            throw new CliException(ExitCodes.ClientError, "--password-stdin est requis pour un hôte winrm.");
        }

        // Without --auth the winrm host uses Negotiate, which the next check allows over plain
        // http.
        var resolvedAuth = auth ?? AuthMethodEnum.Negotiate;
        if (resolvedAuth is AuthMethodEnum.Basic && !useSsl)
        {
            // Basic transporte les identifiants dans chaque en-tête HTTP —
            // inacceptable en clair (E02).
            throw new CliException(
                ExitCodes.ClientError,
                "--auth basic exige --ssl (identifiants dans l'en-tête HTTP — E02).");
        }

        // UseSsl is stored as true or null, never as an explicit false, and Port stays null when
        // --port was absent.
        var host = new HostConfig
        {
            Type = HostTypeEnum.Winrm,
            HostName = hostName,
            Port = port,
            UserName = userName,
            UseSsl = useSsl ? true : null,
            AuthMethod = resolvedAuth,
        };

        // The password is read only after every argument check has passed, so a rejected command
        // consumes nothing from stdin.
        var credential = new HostCredential
        {
            Password = ReadSecretFromStdin("mot de passe"),
        };

        return (host, credential);
    }

    /// <summary>`host add --type openssh` (RFC-002 §5.1) — options réservées refusées explicitement.</summary>
    private static (HostConfig Host, HostCredential Credential) BuildOpensshHost(
        string hostName, string userName, int? port, ShellEnum? shell, string? keyPath,
        bool passphraseFromStdin, bool passwordFromStdin, bool winrmOptionUsed)
    {
        if (winrmOptionUsed)
        {
            throw new CliException(ExitCodes.ClientError, "--ssl et --auth sont réservés au type winrm.");
        }

        var hasKey = keyPath is not null;
        // One comparison refuses both bad cases: --key together with --password-stdin (true ==
        // true) and neither of them (false == false).
        if (hasKey == passwordFromStdin)
        {
            throw new CliException(
                ExitCodes.ClientError,
                "choisir exactement une méthode d'authentification : --key <chemin> ou --password-stdin.");
        }

        // A passphrase is only meaningful for an encrypted private key, so it is refused with
        // password authentication.
        if (passphraseFromStdin && !hasKey)
        {
            throw new CliException(ExitCodes.ClientError, "--passphrase-stdin n'a de sens qu'avec --key.");
        }

        AuthMethodEnum auth;
        HostCredential credential;
        if (!hasKey)
        {
            credential = new HostCredential { Password = ReadSecretFromStdin("mot de passe") };
            auth = AuthMethodEnum.Password;
        }
        else
        {
            (auth, credential) = BuildKeyCredential(keyPath!, passphraseFromStdin);
        }

        var host = new HostConfig
        {
            Type = HostTypeEnum.Openssh,
            HostName = hostName,
            Port = port,
            UserName = userName,
            AuthMethod = auth,
            Shell = shell,
        };

        return (host, credential);
    }

    /// <summary>Lit puis valide le matériel d'une clé SSH locale — toutes les validations avant écriture.</summary>
    private static (AuthMethodEnum Auth, HostCredential Credential) BuildKeyCredential(
        string keyPath, bool passphraseFromStdin)
    {
        // The path is expanded, then checked for existence before it is read. A missing file is a
        // ConfigError, not a usage error.
        var path = ConfigDirectory.ExpandHome(keyPath);
        if (!File.Exists(path))
        {
            throw new CliException(ExitCodes.ConfigError, $"fichier de clé introuvable : {path}");
        }

        // The key file is read before the passphrase, so a missing file stops the command before
        // anything is taken from stdin.
        var credential = new HostCredential
        {
            PrivateKey = File.ReadAllText(path),
            Passphrase = passphraseFromStdin ? ReadSecretFromStdin("passphrase") : null,
        };

        // Its return value is not used. It runs before Add touches either store, so anything it
        // throws about the key material or passphrase leaves nothing written.
        OpensshRunner.LoadPrivateKey(credential);

        return (AuthMethodEnum.PrivateKey, credential);
    }

    /// <summary>
    /// Vérification best-effort à l'ajout (RFC-001 §5.1.1/§5.1.2) : un échec reste un
    /// avertissement — l'hôte est déjà enregistré, aucune entrée n'est annulée.
    /// </summary>
    private static void VerifyBestEffort(
        string alias, HostConfig host, HostCredential credential, AppConfigStore configStore)
    {
        // Seuls les transports chiffrés ont une empreinte à capturer.
        var encryptedTransport = host.Type is HostTypeEnum.Openssh || host.EffectiveUseSsl;

        // Only CliException is turned into a warning. Any other exception escapes after the host
        // and its credential have already been saved.
        try
        {
            if (host.Type is HostTypeEnum.Openssh)
            {
                // Connect then Disconnect is the whole check. The fingerprint shown is whatever
                // the host object holds once Connect has returned.
                using var client = OpensshRunner.Connect(alias, host, credential, configStore);
                client.Disconnect();
                Terminal.Diagnostic(
                    $"empreinte de clé d'hôte : {host.HostKeyFingerprint} — vérifiez qu'elle correspond au serveur attendu.");
                return;
            }

            // For winrm the check is Open then Close; the message shows the certificate thumbprint
            // only over SSL.
            using var runner = WinrmRunner.Create(alias, host, credential, configStore);
            runner.Open();
            runner.Close();
            Terminal.Diagnostic(
                host.EffectiveUseSsl
                    ? $"empreinte du certificat serveur : {host.CertificateThumbprint} — vérifiez qu'elle correspond au serveur attendu."
                    : "connexion winrm vérifiée.");
        }
        catch (CliException e)
        {
            Terminal.Diagnostic($"hôte enregistré sans vérification : {e.Message}");
            // Plain-http winrm gets no fingerprint hint, since it has nothing to capture.
            if (encryptedTransport)
            {
                Terminal.Diagnostic(
                    "l'empreinte sera capturée à la première connexion réussie (host test ou exec).");
            }
        }
    }

    private static int Remove(AppConfigStore configStore, CredentialStore credentialStore, IReadOnlyList<string> args)
    {
        // Exactly one alias is accepted; `remove` with none or several is a usage error.
        if (args.Count != 1)
        {
            throw new CliException(ExitCodes.ClientError, "usage : host remove <alias>");
        }

        var alias = args[0];
        var removed = configStore.Config.Hosts.Remove(alias);
        // The credential is removed even when no declaration exists, so a credential left behind
        // for an unknown alias is cleared as well.
        credentialStore.Remove(alias);

        // An unknown alias is still Success, and the config is not saved because it did not
        // change.
        if (!removed)
        {
            Terminal.Diagnostic($"hôte inconnu : {alias} — rien à supprimer.");
            return ExitCodes.Success;
        }

        configStore.Save();
        Terminal.Diagnostic($"hôte supprimé : {alias}");
        return ExitCodes.Success;
    }

    private static int List(AppConfigStore configStore, bool json)
    {
        // JSON output is the whole Hosts dictionary serialized with the shared output options,
        // keyed by alias.
        if (json)
        {
            // Aliases clés bruts, jamais de secret — RFC-001 §5.2.3, sortie figée.
            Terminal.Out(System.Text.Json.JsonSerializer.Serialize(
                configStore.Config.Hosts, JsonDefaults.Output));
            return ExitCodes.Success;
        }

        if (configStore.Config.Hosts.Count == 0)
        {
            Terminal.Out("(aucun hôte déclaré)");
            return ExitCodes.Success;
        }

        // Ordinal sorting gives the same order on every machine and culture.
        foreach (var (alias, host) in configStore.Config.Hosts.OrderBy(h => h.Key, StringComparer.Ordinal))
        {
            // "oui"/"non" tells whether an fingerprint has been captured: the host key for
            // openssh, the certificate thumbprint for winrm over SSL. Plain-http winrm shows
            // "s.o." because it has none.
            var marker = host.Type is HostTypeEnum.Openssh
                ? (string.IsNullOrEmpty(host.HostKeyFingerprint) ? "non" : "oui")
                : (host.EffectiveUseSsl
                    ? (string.IsNullOrEmpty(host.CertificateThumbprint) ? "non" : "oui")
                    : "s.o.");

            Terminal.Out($"{alias}  {host.UserName}@{host.HostName}:{host.EffectivePort}  " +
                         $"[transport : {host.Transport}]  [auth : {host.AuthMethod?.ToString().ToLowerInvariant() ?? "?"}]  " +
                         $"[empreinte : {marker}]");
        }

        return ExitCodes.Success;
    }

    private static int Test(AppConfigStore configStore, CredentialStore credentialStore, IReadOnlyList<string> args)
    {
        if (args.Count != 1)
        {
            throw new CliException(ExitCodes.ClientError, "usage : host test <alias>");
        }

        var alias = args[0];
        // Lookup, validation and the credential requirement all run before any output, so a bad
        // alias prints nothing.
        var host = configStore.GetHost(alias);
        host.Validate(alias);
        var credential = credentialStore.Require(alias);

        Terminal.Out($"hôte        : {alias} → {host.UserName}@{host.HostName}:{host.EffectivePort}");
        Terminal.Out($"transport   : {host.Transport}");
        Terminal.Out($"auth        : {host.AuthMethod?.ToString().ToLowerInvariant()}");
        if (host.Type is HostTypeEnum.Openssh)
        {
            Terminal.Out($"shell       : {PowerShellEnvelope.ExecutableName(host.EffectiveShell)}");
        }

        // Each stream keeps at most 64 KiB (65,536 bytes), which is ample for a version string and
        // any error text.
        var stdout = new CappedBuffer(64 * 1024);
        var stderr = new CappedBuffer(64 * 1024);
        // The timeout comes from the configured defaults. connectMs reports only the connection
        // time, apart from the execution duration in result.
        var result = RemoteExecutor.Execute(
            alias, host, credential, configStore,
            ProbeCommand,
            TimeSpan.FromSeconds(configStore.Config.Defaults.TimeoutSeconds),
            stdout.Write, stderr.Write, out var connectMs);

        var fingerprint = host.Type is HostTypeEnum.Openssh
            ? host.HostKeyFingerprint
            : (host.EffectiveUseSsl ? host.CertificateThumbprint : "(sans objet en http)");
        Terminal.Out($"empreinte   : {fingerprint ?? "(absente)"}");

        Terminal.Out($"connexion   : ok ({connectMs} ms)");
        var version = stdout.Text().Trim();
        // An empty reply prints "?" instead of a blank version.
        Terminal.Out($"powershell  : {(version.Length > 0 ? version : "?")}");
        // A timeout prints "timeout" instead of a code, and a missing code prints "?".
        Terminal.Out(
            $"exécution   : `{ProbeCommand}` → code {(result.TimedOut ? "timeout" : result.RemoteExitCode?.ToString() ?? "?")} ({result.DurationMs} ms)");

        var stderrText = stderr.Text().Trim();
        // `is not 0` is also true for a null code, so stderr is shown after a timeout or an
        // unknown exit as well.
        if (result.RemoteExitCode is not 0 && stderrText.Length > 0)
        {
            Terminal.Diagnostic(stderrText);
        }

        // Only a remote exit code of exactly 0 gives Success. Null, timeout or any non-zero code
        // gives TransportError.
        return result.RemoteExitCode == 0 ? ExitCodes.Success : ExitCodes.TransportError;
    }

    /// <summary>Lit un secret sur stdin.</summary>
    private static string ReadSecretFromStdin(string label)
    {
        // The second argument is an example pipeline reminding the user that the secret is piped
        // in, never passed as an argument.
        return Terminal.ReadFromStdin(label, "ex. `echo … | windows-client host add …`");
    }

    private static string NextValue(IReadOnlyList<string> args, ref int index, string option)
    {
        // A value-taking option as the last token has no value, so it is refused here rather than
        // reading past the end.
        if (index + 1 >= args.Count)
        {
            throw new CliException(ExitCodes.ClientError, $"valeur manquante pour {option}.");
        }

        // The pre-increment leaves index on the value. With ["--port","22"] and index 0, "22" is
        // returned, index becomes 1, and the caller's i++ then moves to 2.
        return args[++index];
    }
}
