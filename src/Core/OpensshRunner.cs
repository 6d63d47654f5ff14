/*
 * Opens SSH and SFTP sessions over SSH.NET that pin the server's host key fingerprint in the host
 * configuration, and works on an already connected client to resolve an upload target, upload a
 * file and run a command with streamed output. Connect and ConnectSftp follow one path:
 * BuildConnectionInfo picks password or private-key authentication from the stored credential,
 * then ConnectVerified hooks HostKeyReceived before connecting, trusting an unknown key once and
 * saving it through the configuration store. Callers resolve the remote path with
 * ResolveDestination before Upload. Execute polls the output streams through Pump until
 * completion, exit or prolonged silence.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace WindowsClient.Console.Core;

/// <summary>
/// Couche transport openssh via SSH.NET : sessions SSH et SFTP authentifiées avec vérification d'empreinte d'hôte,
/// résolution de cible et upload SFTP, exécution d'une commande distante avec sortie relayée au fil de l'eau.
/// </summary>
public static class OpensshRunner
{
    /// <summary>Intervalle de keep-alive des sessions SSH et SFTP.</summary>
    private static readonly TimeSpan KeepAlive = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Ouvre une session SSH authentifiée avec vérification d'empreinte d'hôte :
    /// captée au premier accès et enregistrée dans la configuration, contrôlée aux suivants (écart : refus, code 255).
    /// </summary>
    public static SshClient Connect(string alias, HostConfig host, HostCredential credential, AppConfigStore configStore)
    {
        var client = new SshClient(BuildConnectionInfo(host, credential, configStore));
        client.KeepAliveInterval = KeepAlive;
        // ConnectVerified disposes the client and throws a CliException on any connection failure,
        // so a returned client is always connected.
        ConnectVerified(client, alias, host, configStore);
        return client;
    }

    /// <summary>Ouvre une session SFTP authentifiée avec vérification d'empreinte d'hôte.</summary>
    public static SftpClient ConnectSftp(string alias, HostConfig host, HostCredential credential, AppConfigStore configStore)
    {
        var client = new SftpClient(BuildConnectionInfo(host, credential, configStore));
        client.KeepAliveInterval = KeepAlive;
        ConnectVerified(client, alias, host, configStore);
        return client;
    }

    /// <summary>
    /// The connect timeout comes from the configured defaults in seconds, so 10 gives a 10-second
    /// limit on opening the session. Only one authentication method is offered, and
    /// BuildAuthenticationMethod throws before any network activity when the host's method lacks
    /// its secret.
    /// </summary>
    private static ConnectionInfo BuildConnectionInfo(HostConfig host, HostCredential credential, AppConfigStore configStore) =>
        new(host.HostName, host.EffectivePort, host.UserName, [BuildAuthenticationMethod(host, credential)])
        {
            Timeout = TimeSpan.FromSeconds(configStore.Config.Defaults.ConnectTimeoutSeconds)
        };

    /// <summary>Connexion SSH.NET avec capture/vérification de l'empreinte d'hôte.</summary>
    private static void ConnectVerified(BaseClient client, string alias, HostConfig host, AppConfigStore configStore)
    {
        // The HostKeyReceived handler writes these locals while client.Connect() runs, and they
        // are read afterwards. The mismatch flag turns a generic connection failure into a
        // fingerprint error. The capture flag saves the fingerprint only after the connection
        // succeeds.
        string? presentedFingerprint = null;
        bool fingerprintMismatch = false;
        bool fingerprintCaptured = false;
        client.HostKeyReceived += (_, e) =>
        {
            // Empreinte SSH canonique : SHA256 du blob de clé d'hôte, base64 sans padding — même format qu'`ssh-keygen -l -E sha256`.
            presentedFingerprint = "SHA256:" + Convert.ToBase64String(SHA256.HashData(e.HostKey)).TrimEnd('=');
            // An empty stored fingerprint means the host has never been seen, so the key is
            // accepted and recorded after connecting (trust on first use). Otherwise the ordinal
            // comparison is against the full "SHA256:..." string, so a fingerprint stored in any
            // other form counts as a mismatch.
            if (string.IsNullOrEmpty(host.HostKeyFingerprint))
            {
                e.CanTrust = true; // TOFU : première capture, enregistrée après la connexion
                fingerprintCaptured = true;
            }
            else if (host.HostKeyFingerprint == presentedFingerprint)
            {
                e.CanTrust = true;
            }
            else
            {
                // Refusing the key makes Connect throw, and the catch below reports it as a
                // fingerprint mismatch in preference to the SSH.NET message.
                e.CanTrust = false;
                fingerprintMismatch = true;
            }
        };
        try
        {
            client.Connect();
        }
        catch (Exception ex)
        {
            // The client is disposed before every rethrow. All three outcomes share the transport
            // exit code, and the mismatch check comes first.
            client.Dispose();
            if (fingerprintMismatch)
            {
                throw new CliException(CliExitCode.TransportError,
                    $"empreinte de clé d'hôte inattendue pour {alias} : {presentedFingerprint} (attendue : {host.HostKeyFingerprint}). " +
                    "Connexion refusée — vérifier le serveur puis corriger la configuration (`windows-client host add`).");
            }
            if (ex is SshAuthenticationException)
            {
                throw new CliException(CliExitCode.TransportError, $"authentification refusée par {host.HostName} pour {host.UserName} ({ex.Message})");
            }
            throw new CliException(CliExitCode.TransportError, $"connexion SSH impossible à {host.HostName}:{host.EffectivePort} ({ex.Message})");
        }
        // The fingerprint is saved only after a successful connection. A first attempt that fails
        // for another reason, such as a rejected password, leaves the configuration unchanged, and
        // the key is captured again next time.
        if (fingerprintCaptured)
        {
            host.HostKeyFingerprint = presentedFingerprint;
            configStore.Save();
            Terminal.Diagnostic($"empreinte de clé d'hôte enregistrée pour {alias} : {presentedFingerprint}");
        }
    }

    /// <summary>
    /// Résolution de la cible d'upload : répertoire distant existant → fichier du nom source dans ce répertoire.
    /// Refus : cible terminée par un séparateur mais absente ou fichier existant → code 250 ; parent de la cible
    /// distante absent → code 250.
    /// </summary>
    public static string ResolveDestination(SftpClient sftp, string remotePath, string fileName)
    {
        // The trailing separator is noted before normalizing because it changes the meaning. With
        // a separator, the target must be an existing directory. Without one, an absent target
        // whose parent directory exists is used as the file name itself. An existing directory
        // gets the source file name appended.
        var endsWithSeparator = RemotePath.EndsWithSeparator(remotePath);
        var normalized = RemotePath.TrimTrailingSeparator(remotePath);
        if (IsDirectory(sftp, normalized))
        {
            return RemotePath.Combine(normalized, fileName);
        }
        // Ending with a separator but not being a directory is refused with the configuration
        // code, and the message tells an existing non-directory entry apart from a missing path.
        if (endsWithSeparator)
        {
            throw new CliException(CliExitCode.ConfigError,
                Exists(sftp, normalized) ? $"le chemin distant n'est pas un répertoire : {remotePath}" : $"chemin distant absent : {remotePath}");
        }
        // A null parent skips the check. Otherwise the parent must already be a directory, because
        // nothing here creates missing directories.
        var parent = RemotePath.Parent(normalized);
        if (parent is not null && !IsDirectory(sftp, parent))
        {
            throw new CliException(CliExitCode.ConfigError, $"répertoire parent absent pour le chemin distant {remotePath} : {parent}");
        }
        return normalized;
    }

    /// <summary>
    /// Upload SFTP d'un fichier vers la cible résolue, en remplaçant un fichier existant ; journalise le transfert.
    /// </summary>
    public static TransferResult Upload(SftpClient sftp, string alias, string localPath, string effectiveRemotePath)
    {
        // The source is checked and its metadata captured before any remote write, so a missing
        // local file fails with the configuration code without touching the server.
        var info = new FileInfo(localPath);
        if (!info.Exists)
        {
            throw new CliException(CliExitCode.ConfigError, $"fichier local introuvable : {localPath}");
        }
        var metadata = FileMetadata.OfLocalFile(info);
        var sftpPath = RemotePath.ToSftp(effectiveRemotePath);
        // The stopwatch covers only opening and uploading, and canOverride replaces an existing
        // remote file. A local read failure and a remote write failure are both rethrown as
        // transport errors, which skips the transfer log.
        var stopwatch = Stopwatch.StartNew();
        try
        {
            using var stream = File.OpenRead(localPath);
            sftp.UploadFile(stream, sftpPath, canOverride: true);
        }
        catch (Exception ex)
        {
            throw new CliException(CliExitCode.TransportError, $"upload impossible vers {effectiveRemotePath} : {ex.Message}");
        }
        stopwatch.Stop();
        DebugLog.RecordTransfer(alias, localPath, effectiveRemotePath, metadata);
        return new TransferResult(metadata, effectiveRemotePath, stopwatch.ElapsedMilliseconds);
    }

    private static bool Exists(SftpClient sftp, string normalizedPath) => sftp.Exists(RemotePath.ToSftp(normalizedPath));

    /// <summary>
    /// Exists is checked first so GetAttributes only runs on an existing path, letting a missing
    /// path yield false rather than an exception.
    /// </summary>
    private static bool IsDirectory(SftpClient sftp, string normalizedPath)
    {
        var sftpPath = RemotePath.ToSftp(normalizedPath);
        return sftp.Exists(sftpPath) && sftp.GetAttributes(sftpPath).IsDirectory;
    }

    /// <summary>
    /// Each method needs its matching secret to be non-empty. A missing secret, or an unset or
    /// unsupported method, fails with the configuration code; the fallback message shows the method
    /// lowercased, or "?" when it is null.
    /// </summary>
    private static AuthenticationMethod BuildAuthenticationMethod(HostConfig host, HostCredential credential) => host.AuthMethod switch
    {
        AuthMethodEnum.PrivateKey when !string.IsNullOrEmpty(credential.PrivateKey) =>
            new PrivateKeyAuthenticationMethod(host.UserName, LoadPrivateKey(credential)),
        AuthMethodEnum.PrivateKey =>
            throw new CliException(CliExitCode.ConfigError, $"clé privée absente pour {host.UserName}@{host.HostName} — re-déclarer l'hôte (`windows-client host add --key`)."),
        AuthMethodEnum.Password when !string.IsNullOrEmpty(credential.Password) =>
            new PasswordAuthenticationMethod(host.UserName, credential.Password),
        AuthMethodEnum.Password =>
            throw new CliException(CliExitCode.ConfigError, $"mot de passe absent pour {host.UserName}@{host.HostName} — re-déclarer l'hôte (`windows-client host add --password-stdin`)."),
        _ => throw new CliException(CliExitCode.ConfigError, $"méthode d'authentification invalide pour un hôte openssh : {host.AuthMethod?.ToString().ToLowerInvariant() ?? "?"}")
    };

    /// <summary>
    /// The key text is read from memory as UTF-8, and the passphrase overload is used only when a
    /// passphrase is stored. An encrypted key without one raises SshPassPhraseNullOrEmptyException,
    /// which gets its own message; any other parse failure is reported as an unreadable key.
    /// </summary>
    public static PrivateKeyFile LoadPrivateKey(HostCredential credential)
    {
        using var stream = new MemoryStream(Encoding.UTF8.GetBytes(credential.PrivateKey));
        try
        {
            return string.IsNullOrEmpty(credential.Passphrase) ? new PrivateKeyFile(stream) : new PrivateKeyFile(stream, credential.Passphrase);
        }
        catch (SshPassPhraseNullOrEmptyException)
        {
            throw new CliException(CliExitCode.TransportError, "la clé privée est protégée par une passphrase — fournir `--passphrase-stdin` lors du `host add`.");
        }
        catch (Exception ex)
        {
            throw new CliException(CliExitCode.TransportError, $"clé privée illisible : {ex.Message}");
        }
    }

    /// <summary>
    /// Polling instead of blocking on EndExecute lets each output chunk reach the debug trace and
    /// the caller's callbacks as it arrives. A timeout of zero or less means no limit. The loop
    /// ends on asynchronous completion, on an exit status with nothing left to read, or after too
    /// long without output.
    /// </summary>
    public static RemoteExecution Execute(SshClient client, string alias, string transport, string originalCommand, string sentCommandLine, TimeSpan timeout, Action<byte[], int> onStdout, Action<byte[], int> onStderr)
    {
        var bounded = timeout > TimeSpan.Zero;
        using var trace = DebugTrace.Begin(alias, transport, originalCommand);
        using var command = client.CreateCommand(sentCommandLine);
        var watch = Stopwatch.StartNew();
        // Every read restarts quiescence, so the timeout measures silence, not runtime. With a
        // 30-second timeout, a command printing every 10 seconds is never cut off, while one
        // silent for 31 seconds is.
        var quiescence = Stopwatch.StartNew();
        var asyncResult = command.BeginExecute();
        var timedOut = false;
        var exitedBeforeCompletion = false;
        while (!asyncResult.IsCompleted)
        {
            // The non-short-circuit | drains both streams on every pass; with || a pass that read
            // stdout would skip stderr.
            var read = Pump(command.OutputStream, (bytes, count) => { trace.WriteStdout(bytes, count); onStdout(bytes, count); })
                       | Pump(command.ExtendedOutputStream, (bytes, count) => { trace.WriteStderr(bytes, count); onStderr(bytes, count); });
            if (read)
            {
                quiescence.Restart();
            }
            // Code de sortie reçu et plus rien à lire : la commande est close côté serveur, même si l'exécution
            // asynchrone ne s'est pas encore achevée.
            if (!read && command.ExitStatus.HasValue)
            {
                exitedBeforeCompletion = true;
                break;
            }
            // Délai compté depuis la dernière sortie reçue.
            if (bounded && quiescence.Elapsed > timeout)
            {
                timedOut = true;
                break;
            }
            if (!read)
            {
                // Sleeping only on idle passes keeps the loop from spinning without delaying
                // output that is still arriving.
                Thread.Sleep(25);
            }
        }
        // This drain after the loop collects output that arrived between the last pass and the
        // break.
        Pump(command.OutputStream, (bytes, count) => { trace.WriteStdout(bytes, count); onStdout(bytes, count); });
        Pump(command.ExtendedOutputStream, (bytes, count) => { trace.WriteStderr(bytes, count); onStderr(bytes, count); });
        if (timedOut)
        {
            // On timeout the command is cancelled with a 500 ms wait and any cancellation error is
            // swallowed. The result has no exit code and the timed-out flag set.
            try { command.CancelAsync(false, 500); } catch { }
            trace.Complete(null, timedOut: true);
            return new RemoteExecution(null, true, watch.ElapsedMilliseconds);
        }
        // If the exit status arrived but the asynchronous execution is still pending, the status
        // read before cancelling is the one reported, and the command is cancelled instead of
        // waiting on EndExecute.
        if (exitedBeforeCompletion && !asyncResult.IsCompleted)
        {
            var statusBeforeCancel = command.ExitStatus;
            try { command.CancelAsync(false, 500); } catch { }
            trace.Complete(statusBeforeCancel, timedOut: false);
            return new RemoteExecution(statusBeforeCancel, false, watch.ElapsedMilliseconds);
        }
        // On normal completion, EndExecute finalizes the command and a last drain picks up output
        // buffered since the previous drain, before the exit status is traced and returned.
        command.EndExecute(asyncResult);
        Pump(command.OutputStream, (bytes, count) => { trace.WriteStdout(bytes, count); onStdout(bytes, count); });
        Pump(command.ExtendedOutputStream, (bytes, count) => { trace.WriteStderr(bytes, count); onStderr(bytes, count); });
        trace.Complete(command.ExitStatus, timedOut: false);
        return new RemoteExecution(command.ExitStatus, false, watch.ElapsedMilliseconds);
    }

    /// <summary>
    /// Reads 8192-byte chunks while the stream reports buffered bytes and hands each chunk to the
    /// sink with its count. A fresh array per chunk means the sink may keep it. Returns true if any
    /// bytes were delivered, which restarts the caller's quiescence timer.
    /// </summary>
    private static bool Pump(Stream stream, Action<byte[], int> sink)
    {
        bool any = false;
        while (stream.Length > 0)
        {
            byte[] buffer = new byte[8192];
            int read = stream.Read(buffer, 0, buffer.Length);
            if (read <= 0)
            {
                break;
            }
            sink(buffer, read);
            any = true;
        }
        return any;
    }
}
