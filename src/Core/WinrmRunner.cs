/*
 * Runs commands and uploads files on a Windows host by sending WS-Management SOAP envelopes
 * straight over HTTP(S), with one remote cmd shell per instance. Create builds the HttpClient with
 * authentication and certificate pinning. Open creates the shell and stores its id, which Invoke
 * then attaches as a selector to each later request. Execute and SendFile each start a command in
 * that shell, with SendFile also streaming stdin through Send; both then poll output with
 * ReceiveUntilDone and end with a terminate signal. All HTTP traffic and error mapping go through
 * Invoke, SoapFault and ConnectionError, and Dispose closes the shell before releasing the client.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml.Linq;

namespace WindowsClient.Console.Core;

/// <summary>Transport WinRM "maison" : protocole implémenté en C#, sans la machinerie PowerShell
/// remoting — SOAP sur HTTP(S).
/// Une instance = une session WinRM (un shell distant, ouvert à la première opération).</summary>
public sealed class WinrmRunner : IDisposable
{
    /// <summary>
    /// Sent as the ResourceURI header of every envelope, so every action targets the cmd shell
    /// resource.
    /// </summary>
    private const string ShellResourceUri = "http://schemas.microsoft.com/wbem/wsman/1/windows/shell/cmd";
    private const string AnonymousAddress = "http://schemas.xmlsoap.org/ws/2004/08/addressing/role/anonymous";
    private const string TerminateSignalCode = "http://schemas.microsoft.com/wbem/wsman/1/windows/shell/signal/terminate";

    private const string ActionCreate = "http://schemas.xmlsoap.org/ws/2004/09/transfer/Create";
    private const string ActionDelete = "http://schemas.xmlsoap.org/ws/2004/09/transfer/Delete";
    private const string ActionCommand = "http://schemas.microsoft.com/wbem/wsman/1/windows/shell/Command";
    private const string ActionReceive = "http://schemas.microsoft.com/wbem/wsman/1/windows/shell/Receive";
    private const string ActionSignal = "http://schemas.microsoft.com/wbem/wsman/1/windows/shell/Signal";
    private const string ActionSend = "http://schemas.microsoft.com/wbem/wsman/1/windows/shell/Send";

    /// <summary>
    /// Compared with the Code attribute of the WSManFault element; only a Receive fault carrying it
    /// becomes a ReceiveTimeoutException.
    /// </summary>
    private const string OperationTimeoutFaultCode = "2150858793";

    private static readonly XNamespace S = XNamespace.Get("http://www.w3.org/2003/05/soap-envelope");
    private static readonly XNamespace Wsa = XNamespace.Get("http://schemas.xmlsoap.org/ws/2004/08/addressing");
    private static readonly XNamespace Wsman = XNamespace.Get("http://schemas.dmtf.org/wbem/wsman/1/wsman.xsd");
    private static readonly XNamespace Rsp = XNamespace.Get("http://schemas.microsoft.com/wbem/wsman/1/windows/shell");
    private static readonly XNamespace Fault = XNamespace.Get("http://schemas.microsoft.com/wbem/wsman/1/wsmanfault");

    /// <summary>
    /// Used as the server-side OperationTimeout for create, command, signal and delete, and as the
    /// normal wait of each Receive round.
    /// </summary>
    private static readonly TimeSpan ReceiveOperationTimeout = TimeSpan.FromSeconds(20);
    private static readonly TimeSpan SendOperationTimeout = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Budget given to ReceiveUntilDone when collecting output after an upload fails midway.
    /// </summary>
    private static readonly TimeSpan DrainTimeout = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Counted in raw file bytes before base64, so each Send body is about a third larger than
    /// this.
    /// </summary>
    private const int SendChunkBytes = 128 * 1024;

    private readonly string _alias;
    private readonly HostConfig _host;
    private readonly AppConfigStore _configStore;
    private readonly HttpClient _http;
    private readonly string _endpoint;

    /// <summary>
    /// Null until Open succeeds; while set, Invoke adds it as the ShellId selector, and Close sets
    /// it back to null.
    /// </summary>
    private string? _shellId;
    /// <summary>
    /// Written by ValidateCertificate at each TLS handshake, so it stays null over plain http.
    /// </summary>
    private string? _presentedThumbprint;
    /// <summary>
    /// Set only when a stored thumbprint differs from the presented one; ConnectionError reads it
    /// to explain the failure, and nothing resets it.
    /// </summary>
    private bool _thumbprintMismatch;

    private WinrmRunner(string alias, HostConfig host, AppConfigStore configStore, HttpClient http, string endpoint)
    {
        _alias = alias;
        _host = host;
        _configStore = configStore;
        _http = http;
        _endpoint = endpoint;
    }

    /// <summary>
    /// Checks the password, builds the handler and client for the host's auth method and SSL
    /// setting, and fails with ConfigError before any network call when the combination is not
    /// allowed.
    /// </summary>
    public static WinrmRunner Create(string alias, HostConfig host, HostCredential credential, AppConfigStore configStore)
    {
        if (string.IsNullOrEmpty(credential.Password))
        {
            throw new CliException(ExitCodes.ConfigError, $"mot de passe absent pour {host.UserName}@{host.HostName} — re-déclarer l'hôte (`windows-client host add`).");
        }

        var handler = new SocketsHttpHandler
        {
            ConnectTimeout = TimeSpan.FromSeconds(configStore.Config.Defaults.ConnectTimeoutSeconds),
            PreAuthenticate = true,
            UseCookies = false,
        };

        // Declared before the callback so the lambda can capture it; it is assigned just before
        // Create returns, and handshakes only happen inside Invoke on that instance, so the
        // callback sees it set.
        WinrmRunner? runner = null;
        if (host.EffectiveUseSsl)
        {
            // The other callback arguments are discarded, so the outcome comes only from
            // ValidateCertificate's thumbprint comparison.
            handler.SslOptions.RemoteCertificateValidationCallback = (_, certificate, _, _) =>
                runner!.ValidateCertificate(certificate?.GetRawCertData());
        }

        switch (host.AuthMethod)
        {
            case AuthMethodEnum.Negotiate:
                // Negotiate is answered by the handler from these credentials; PreAuthenticate
                // lets it reuse them on later requests.
                handler.Credentials = BuildNetworkCredential(host.UserName, credential.Password);
                if (!host.EffectiveUseSsl)
                {
                    Terminal.Diagnostic("transport http : le chiffrement au niveau message n'est pas implanté — le serveur doit autoriser AllowUnencrypted (déconseillé) ; préférer --ssl.");
                }
                break;
            case AuthMethodEnum.Basic:
                if (!host.EffectiveUseSsl)
                {
                    // Garde E02 (re-vérification au runtime) : basic en clair trahirait le mot de passe en B64.
                    throw new CliException(ExitCodes.ConfigError, $"l'hôte {alias} utilise basic sans https — re-déclarer l'hôte avec --ssl (E02).");
                }
                break;
            default:
                throw new CliException(ExitCodes.ConfigError, $"méthode d'authentification invalide pour un hôte winrm : {host.AuthMethod?.ToString().ToLowerInvariant() ?? "?"}");
        }

        var http = new HttpClient(handler)
        {
            // Les réceptions longue durée dépassent tout délai applicatif : seul le client informe.
            Timeout = Timeout.InfiniteTimeSpan,
        };
        if (host.AuthMethod == AuthMethodEnum.Basic)
        {
            // The Basic header is fixed on the client, so every request carries it without waiting
            // for a 401 challenge.
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(
                "Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(host.UserName + ":" + credential.Password)));
        }

        string endpoint = $"{(host.EffectiveUseSsl ? "https" : "http")}://{host.HostName}:{host.EffectivePort}/wsman";
        runner = new WinrmRunner(alias, host, configStore, http, endpoint);
        return runner;
    }

    private static NetworkCredential BuildNetworkCredential(string userName, string password)
    {
        // "DOMAIN\admin" splits into user "admin" and domain "DOMAIN"; a leading backslash gives
        // index 0, so the whole string stays the user name.
        int index = userName.IndexOf('\\');
        return index > 0
            ? new NetworkCredential(userName[(index + 1)..], password, userName[..index])
            : new NetworkCredential(userName, password);
    }

    /// <summary>
    /// Returning false makes the TLS handshake fail inside _http.Send; Invoke catches that and
    /// ConnectionError turns it into a message.
    /// </summary>
    private bool ValidateCertificate(byte[]? rawCertificate)
    {
        if (rawCertificate is null)
        {
            return false;
        }

        // Hex of the SHA-256 over the raw certificate bytes: 64 uppercase characters, matched
        // against the stored value ignoring case.
        _presentedThumbprint = Convert.ToHexString(SHA256.HashData(rawCertificate));
        if (string.IsNullOrEmpty(_host.CertificateThumbprint))
        {
            // Trust on first use : accepté une fois,
            // l'empreinte sera mémorisée après l'open() réussi.
            return true;
        }

        if (string.Equals(_host.CertificateThumbprint, _presentedThumbprint, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        _thumbprintMismatch = true;
        return false;
    }

    /// <summary>Ouvre le shell distant s'il ne l'est pas ; renvoie la durée ajoutée (ms), 0 sinon.</summary>
    public long Open()
    {
        // Repeated calls are cheap: once a shell exists nothing is sent and 0 is returned.
        if (_shellId is not null)
        {
            return 0;
        }

        var stopwatch = Stopwatch.StartNew();
        // These options travel in the SOAP header of the Create request, not in the body.
        var optionSet = new XElement(Wsman + "OptionSet",
            Option("WINRS_NOPROFILE", "TRUE"),
            Option("WINRS_CODEPAGE", "65001"));
        var shell = new XElement(Rsp + "Shell",
            new XElement(Rsp + "InputStreams", "stdin"),
            new XElement(Rsp + "OutputStreams", "stdout stderr"));

        var response = Invoke(ActionCreate, optionSet, shell, ReceiveOperationTimeout);
        // The id is read from a ShellId element first, then from a Selector named ShellId; if both
        // are missing, the shell is treated as not opened.
        string? shellId = response.Descendants(Rsp + "ShellId").FirstOrDefault()?.Value
            ?? response.Descendants(Wsman + "Selector").FirstOrDefault(s => (string?)s.Attribute("Name") == "ShellId")?.Value
            ?? throw new CliException(ExitCodes.TransportError, $"réponse WinRM inattendue de {_host.HostName} : ShellId absent.");

        _shellId = shellId;
        // Runs only after Create has succeeded, so a first-use thumbprint is saved only once a
        // shell has really been opened over that certificate.
        PersistCapturedThumbprint();
        return stopwatch.ElapsedMilliseconds;
    }

    public RemoteExecution Execute(string command, TimeSpan timeout, Action<byte[], int> onStdout, Action<byte[], int> onStderr)
    {
        // Ensures a shell exists; a command started without one would have no ShellId selector.
        Open();
        using var trace = DebugTrace.Begin(_alias, _host.Transport, command);
        var stopwatch = Stopwatch.StartNew();
        string commandId = StartCommand(PowerShellEnvelope.WindowsPowerShellExecutable, PowerShellEnvelope.BuildArguments(command), consoleModeStdin: true);
        // Each output chunk goes to the debug trace first and then to the caller's callback.
        var (exitCode, timedOut) = ReceiveUntilDone(commandId, timeout,
            (b, n) => { trace.WriteStdout(b, n); onStdout(b, n); },
            (b, n) => { trace.WriteStderr(b, n); onStderr(b, n); });
        // Sent even when the command is already done; failures are ignored because the result is
        // already known.
        TrySignalTerminate(commandId);
        trace.Complete(timedOut ? null : exitCode, timedOut);
        // The exit code is dropped on timeout, so callers see null together with TimedOut.
        return new RemoteExecution(timedOut ? null : exitCode, timedOut, stopwatch.ElapsedMilliseconds);
    }

    /// <returns>Exit code distant (null si timeout), indicateur de délai dépassé.</returns>
    private (int? exitCode, bool timedOut) ReceiveUntilDone(string commandId, TimeSpan timeout, Action<byte[], int> onStdout, Action<byte[], int> onStderr)
    {
        // A zero or negative timeout means no limit: rounds continue until the server reports
        // Done.
        bool bounded = timeout > TimeSpan.Zero;
        var sw = Stopwatch.StartNew();
        int? exitCode = null;

        while (true)
        {
            TimeSpan opTimeout = ReceiveOperationTimeout;
            if (bounded)
            {
                TimeSpan remaining = timeout - sw.Elapsed;
                if (remaining <= TimeSpan.Zero)
                {
                    return (exitCode, true);
                }
                if (remaining < opTimeout)
                {
                    // With a 30 s budget and 25 s already spent, remaining is 5 s, so the round
                    // waits 5 s instead of 20 s; with 0.4 s left it still waits 1 s, the minimum.
                    opTimeout = remaining < TimeSpan.FromSeconds(1) ? TimeSpan.FromSeconds(1) : remaining;
                }
            }

            ReceiveRound round;
            try
            {
                // A server-side Receive timeout arrives as ReceiveTimeoutException and is caught
                // below; it does not reset the stopwatch, so silence keeps using up the budget.
                round = Receive(commandId, opTimeout);
            }
            catch (ReceiveTimeoutException)
            {
                // Délai Receive côté serveur : rien produit, on reboucle en gardant notre
                // budget inactivité.
                continue;
            }

            bool produced = false;
            foreach (var (isStdout, bytes) in round.Chunks)
            {
                produced = true;
                if (isStdout)
                {
                    onStdout(bytes, bytes.Length);
                }
                else
                {
                    onStderr(bytes, bytes.Length);
                }
            }

            // Le délai d'inactivité (silence total) se réarme à chaque réception
            // non vide ; le temps d'exécution total n'est pas bridé.
            if (produced)
            {
                sw.Restart();
            }

            // An exit code may arrive before or together with Done; the last non-null one seen is
            // kept.
            if (round.ExitCode is not null)
            {
                exitCode = round.ExitCode;
            }
            if (round.Done)
            {
                break;
            }
        }

        return (exitCode, false);
    }

    /// <summary>
    /// One Receive response: its non-empty chunks in document order, whether the command reached
    /// Done, and the exit code if present.
    /// </summary>
    private sealed record ReceiveRound(List<(bool IsStdout, byte[] Bytes)> Chunks, bool Done, int? ExitCode);

    /// <summary>
    /// Thrown only from SoapFault for an operation-timeout fault on Receive, and caught only by
    /// ReceiveUntilDone.
    /// </summary>
    private sealed class ReceiveTimeoutException : Exception
    {
    }

    /// <summary>Sonde le chemin distant (dir/file/new/absent) puis renvoie le chemin de destination
    /// effectif.</summary>
    public string ResolveDestination(string remotePath, string fileName, TimeSpan timeout)
    {
        Open();
        // Whether the path ends with a separator is noted before trimming, because a trailing
        // separator means the caller requires a directory.
        bool trailing = RemotePath.EndsWithSeparator(remotePath);
        string trimmed = RemotePath.TrimTrailingSeparator(remotePath);

        var stdout = new CappedBuffer(maxBytes: 64 * 1024);
        var stderr = new CappedBuffer(maxBytes: 64 * 1024);
        // The probe runs as an ordinary Execute in the same shell, so its stdout carries the
        // verdict and its stderr the error detail.
        var probe = Execute(TransferScripts.BuildProbe(trimmed), timeout, stdout.Write, stderr.Write);
        // A pattern of "is not 0" also matches null, so a probe with no exit code is handled as a
        // failure.
        if (probe.TimedOut || probe.RemoteExitCode is not 0)
        {
            string detail = stderr.Text().Trim();
            throw new CliException(ExitCodes.TransportError, "sonde du chemin distant impossible sur " + _host.HostName + (detail.Length == 0 ? "" : " : " + detail));
        }

        string verdict = stdout.Text().Trim();
        // Case order matters: a directory always wins, and only after that does a trailing
        // separator turn any other verdict into an error.
        switch (verdict)
        {
            case TransferScripts.ProbeDirectory:
                return RemotePath.Combine(trimmed, fileName);
            // "C:\data\" with verdict File reports "not a directory"; any other verdict, including
            // New and Absent, reports "path absent".
            case var _ when trailing:
                throw new CliException(ExitCodes.ConfigError, verdict == TransferScripts.ProbeFile
                    ? "le chemin distant n'est pas un répertoire : " + remotePath
                    : "chemin distant absent : " + remotePath);
            // File or New, without a trailing separator: the trimmed path itself becomes the
            // destination.
            case TransferScripts.ProbeFile:
            case TransferScripts.ProbeNew:
                return trimmed;
            case TransferScripts.ProbeAbsent:
                throw new CliException(ExitCodes.ConfigError, "répertoire parent absent pour le chemin distant " + remotePath + " : " + RemotePath.Parent(trimmed));
            // An empty or unrecognised verdict counts as a transport problem rather than a
            // configuration error.
            default:
                throw new CliException(ExitCodes.TransportError, "réponse de sonde inattendue de " + _host.HostName + " : " + (verdict.Length == 0 ? "(vide)" : verdict));
        }
    }

    public TransferResult Upload(string localPath, string effectiveRemotePath, TimeSpan timeout)
    {
        var localFile = new FileInfo(localPath);
        if (!localFile.Exists)
        {
            throw new CliException(ExitCodes.ConfigError, "fichier local introuvable : " + localPath);
        }

        // The local hash is taken before sending; SendFile reopens the file, and the remote hash
        // is compared with this value.
        var metadata = FileMetadata.OfLocalFile(localFile);
        Open();
        var stopwatch = Stopwatch.StartNew();
        string remoteSha = SendFile(localPath, effectiveRemotePath, timeout);
        stopwatch.Stop();

        // The receiver's stdout is expected to be the remote SHA-256; the comparison ignores case.
        if (!string.Equals(remoteSha, metadata.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new CliException(ExitCodes.TransportError, $"empreinte SHA-256 distante inattendue pour {effectiveRemotePath} : {remoteSha} (locale : {metadata.Sha256}) — transfert corrompu.");
        }

        DebugLog.RecordTransfer(_alias, localPath, effectiveRemotePath, metadata);
        return new TransferResult(metadata, effectiveRemotePath, stopwatch.ElapsedMilliseconds);
    }

    /// <returns>Le SHA-256 distant (sortie du receveur).</returns>
    private string SendFile(string localPath, string destinationPath, TimeSpan timeout)
    {
        using var trace = DebugTrace.Begin(_alias, _host.Transport, "upload " + localPath + " -> " + destinationPath);
        // The receiver script is passed with -EncodedCommand, and stdin is started with console
        // mode FALSE, unlike Execute.
        var arguments = "-NoProfile -NonInteractive -EncodedCommand " + PowerShellEnvelope.EncodeCommand(TransferScripts.BuildReceiver(destinationPath));
        string commandId = StartCommand(PowerShellEnvelope.WindowsPowerShellExecutable, arguments, consoleModeStdin: false);

        var stdout = new CappedBuffer(maxBytes: 64 * 1024);
        var stderr = new CappedBuffer(maxBytes: 64 * 1024);

        try
        {
            using (var source = File.OpenRead(localPath))
            {
                var buffer = new byte[SendChunkBytes];
                int read;
                // A 300 KiB file (307200 bytes) goes out as 131072, 131072 and 45056 bytes, then
                // the empty End chunk.
                while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
                {
                    Send(commandId, buffer, read, end: false);
                }

                // Chunk vide marqué End : stdin du distant s'éteint, le receveur clôt et renvoie le SHA.
                Send(commandId, Array.Empty<byte>(), 0, end: true);
            }
        }
        catch (Exception ex)
        {
            // Envoi interrompu (erreur E/S ou distante) : récupérer la sortie et arrêter la commande
            // distante avant de relancer l'erreur.
            TryDrain(commandId, (b, n) => { trace.WriteStdout(b, n); stdout.Write(b, n); }, (b, n) => { trace.WriteStderr(b, n); stderr.Write(b, n); });
            TrySignalTerminate(commandId);
            trace.Complete(null, false);
            // The remote stderr is added only to a CliException; any other exception is rethrown
            // unchanged by the bare throw.
            string hint = stderr.Text().Trim();
            if (hint.Length > 0 && ex is CliException fault)
            {
                throw new CliException(fault.ExitCode, fault.Message + " — cause distante : " + hint);
            }
            throw;
        }

        // Once stdin has ended, this waits for the receiver to finish and report its exit code and
        // hash.
        var (exitCode, timedOut) = ReceiveUntilDone(commandId, timeout,
            (b, n) => { trace.WriteStdout(b, n); stdout.Write(b, n); },
            (b, n) => { trace.WriteStderr(b, n); stderr.Write(b, n); });
        TrySignalTerminate(commandId);
        trace.Complete(timedOut ? null : exitCode, timedOut);
        if (timedOut)
        {
            throw new CliException(ExitCodes.TransportError, "délai d'inactivité dépassé pendant l'écriture distante vers " + destinationPath + ".");
        }
        if (exitCode is not 0)
        {
            string hint = stderr.Text().Trim();
            throw new CliException(ExitCodes.TransportError, "upload impossible vers " + destinationPath + (hint.Length == 0 ? "" : " : " + hint));
        }

        // Trimmed stdout is returned as the remote hash and is limited to the 64 KiB kept by
        // CappedBuffer.
        return stdout.Text().Trim();
    }

    private void TryDrain(string commandId, Action<byte[], int> onStdout, Action<byte[], int> onStderr)
    {
        try
        {
            // Bounded to DrainTimeout; any exception, including a transport failure, is swallowed
            // so the original error stays the one reported.
            ReceiveUntilDone(commandId, DrainTimeout, onStdout, onStderr);
        }
        catch
        {
            // Session déjà compromise : le Close() final couvre le nettoyage.
        }
    }

    /// <summary>
    /// Sends one stdin chunk for commandId as base64 in a Stream element; Invoke adds the shell
    /// selector.
    /// </summary>
    private void Send(string commandId, byte[] buffer, int count, bool end)
    {
        var stream = new XElement(Rsp + "Stream",
            new XAttribute("Name", "stdin"),
            new XAttribute("CommandId", commandId));
        if (end)
        {
            stream.Add(new XAttribute("End", "true"));
        }
        // The End chunk has no text at all, so the server gets only the End attribute.
        if (count > 0)
        {
            stream.Value = Convert.ToBase64String(buffer, 0, count);
        }
        Invoke(ActionSend, null, new XElement(Rsp + "Send", stream), SendOperationTimeout);
    }

    public void Close()
    {
        // Nothing is sent when no shell was opened.
        if (_shellId is null)
        {
            return;
        }

        try
        {
            Invoke(ActionDelete, null, null, ReceiveOperationTimeout);
        }
        catch
        {
            // Meilleur effort.
        }

        // Cleared even when the delete failed, so a later Open creates a new shell.
        _shellId = null;
    }

    public void Dispose()
    {
        // Close must run before the client is disposed, because the delete request goes through
        // _http.
        Close();
        _http.Dispose();
    }

    /// <summary>
    /// Starts the executable in the open shell and returns the server's CommandId, which Receive,
    /// Send and Signal all need.
    /// </summary>
    private string StartCommand(string executable, string arguments, bool consoleModeStdin = true)
    {
        var optionSet = new XElement(Wsman + "OptionSet",
            Option("WINRS_CONSOLEMODE_STDIN", consoleModeStdin ? "TRUE" : "FALSE"),
            Option("WINRS_SKIP_CMD_SHELL", "TRUE"));
        var body = new XElement(Rsp + "CommandLine",
            new XElement(Rsp + "Command", executable),
            new XElement(Rsp + "Arguments", arguments));

        var response = Invoke(ActionCommand, optionSet, body, ReceiveOperationTimeout);
        // A response without CommandId becomes a TransportError, since no later call could address
        // the command.
        return response.Descendants(Rsp + "CommandId").FirstOrDefault()?.Value
            ?? throw new CliException(ExitCodes.TransportError, $"réponse WinRM inattendue de {_host.HostName} : CommandId absent.");
    }

    /// <summary>
    /// Performs one Receive call and turns its Stream and CommandState elements into a
    /// ReceiveRound.
    /// </summary>
    private ReceiveRound Receive(string commandId, TimeSpan operationTimeout)
    {
        var body = new XElement(Rsp + "Receive",
            new XElement(Rsp + "DesiredStream", new XAttribute("CommandId", commandId), "stdout stderr"));
        var response = Invoke(ActionReceive, null, body, operationTimeout);

        var chunks = new List<(bool IsStdout, byte[] Bytes)>();
        foreach (var stream in response.Descendants(Rsp + "Stream"))
        {
            // Streams for other commands and empty streams are skipped, so output from a previous
            // command in the same shell is not mixed in.
            if ((string?)stream.Attribute("CommandId") != commandId || string.IsNullOrEmpty(stream.Value))
            {
                continue;
            }
            byte[] bytes = Convert.FromBase64String(stream.Value);
            if (bytes.Length == 0)
            {
                continue;
            }
            // Any stream not named exactly "stderr" is counted as stdout.
            chunks.Add((((string?)stream.Attribute("Name")) != "stderr", bytes));
        }

        var state = response.Descendants(Rsp + "CommandState")
            .FirstOrDefault(s => (string?)s.Attribute("CommandId") == commandId);
        // Done means a CommandState for this command whose State ends with "/Done"; no matching
        // state means the command is still running.
        bool done = ((string?)state?.Attribute("State"))?.EndsWith("/Done", StringComparison.Ordinal) == true;
        int? exitCode = null;
        var exitCodeValue = state?.Element(Rsp + "ExitCode");
        // A missing or non-numeric ExitCode leaves the round's exit code null.
        if (exitCodeValue is not null && int.TryParse(exitCodeValue.Value, out int code))
        {
            exitCode = code;
        }

        return new ReceiveRound(chunks, done, exitCode);
    }

    /// <summary>
    /// Asks the server to terminate the command; errors are ignored.
    /// </summary>
    private void TrySignalTerminate(string commandId)
    {
        try
        {
            var request = new XElement(Rsp + "Signal",
                new XAttribute("CommandId", commandId),
                new XElement(Rsp + "Code", TerminateSignalCode));
            Invoke(ActionSignal, null, request, ReceiveOperationTimeout);
        }
        catch
        {
            // Meilleur effort : l'appelant a déjà son résultat.
        }
    }

    /// <summary>
    /// Builds one wsman:Option element for an OptionSet header.
    /// </summary>
    private static XElement Option(string name, string value)
        => new(Wsman + "Option", new XAttribute("Name", name), value);

    /// <summary>
    /// Wraps the body in a SOAP envelope with WS-Addressing and WS-Management headers, posts it
    /// synchronously, and returns the parsed reply or throws a CliException or
    /// ReceiveTimeoutException.
    /// </summary>
    private XDocument Invoke(string action, XElement? optionSet, XElement? body, TimeSpan operationTimeout)
    {
        // OperationTimeout is written in whole seconds with a minimum of 1: 5.7 s becomes PT5S and
        // 0.3 s becomes PT1S.
        var header = new XElement(S + "Header",
            new XElement(Wsa + "To", _endpoint),
            new XElement(Wsa + "ReplyTo",
                new XElement(Wsa + "Address", new XAttribute(S + "mustUnderstand", "true"), AnonymousAddress)),
            new XElement(Wsman + "ResourceURI", new XAttribute(S + "mustUnderstand", "true"), ShellResourceUri),
            new XElement(Wsa + "Action", new XAttribute(S + "mustUnderstand", "true"), action),
            new XElement(Wsman + "MaxEnvelopeSize", new XAttribute(S + "mustUnderstand", "true"), "512000"),
            new XElement(Wsa + "MessageID", "uuid:" + Guid.NewGuid().ToString("D").ToUpperInvariant()),
            new XElement(Wsman + "Locale", new XAttribute(XNamespace.Xml + "lang", "en-US"), new XAttribute(S + "mustUnderstand", "false")),
            new XElement(Wsman + "OperationTimeout", $"PT{Math.Max(1, (int)operationTimeout.TotalSeconds)}S"));

        // Create is sent without the selector because the shell does not exist yet; every other
        // action names the shell opened by Open.
        if (_shellId is not null && action != ActionCreate)
        {
            header.Add(new XElement(Wsman + "SelectorSet",
                new XElement(Wsman + "Selector", new XAttribute("Name", "ShellId"), _shellId)));
        }
        if (optionSet is not null)
        {
            header.Add(optionSet);
        }

        var document = new XDocument(
            new XElement(S + "Envelope",
                header,
                new XElement(S + "Body", body)));

        // Sent as UTF-8 without formatting whitespace, matching the charset in the Content-Type.
        var content = new ByteArrayContent(Encoding.UTF8.GetBytes(document.ToString(SaveOptions.DisableFormatting)));
        content.Headers.ContentType = MediaTypeHeaderValue.Parse("application/soap+xml;charset=UTF-8");
        var request = new HttpRequestMessage(HttpMethod.Post, _endpoint) { Content = content };

        HttpResponseMessage response;
        string responseText;
        try
        {
            // Le corps de réponse est petit : on le lit en une fois.
            using var cts = new CancellationTokenSource(operationTimeout + TimeSpan.FromSeconds(30));
            // The client has no timeout of its own, so this token is the only client-side limit:
            // the server's operation timeout plus 30 s, e.g. 50 s for a 20 s Receive.
            response = _http.Send(request, HttpCompletionOption.ResponseContentRead, cts.Token);
        }
        catch (Exception ex)
        {
            // Un refus de validation de certificat (représenté par un indicateur) lève sans
            // HttpResponseMessage : le diagnostic est fait ici.
            throw ConnectionError(ex);
        }

        using (response)
        using (var reader = new StreamReader(response.Content.ReadAsStream(), Encoding.UTF8))
        {
            responseText = reader.ReadToEnd();

            // 401 is checked before the general failure branch, so rejected credentials give a
            // clear message instead of a SOAP parse attempt.
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                throw new CliException(
                    ExitCodes.TransportError,
                    $"authentification refusée par {_host.HostName} pour {_host.UserName} " +
                    $"(méthode {_host.AuthMethod?.ToString().ToLowerInvariant()}).");
            }

            if (!response.IsSuccessStatusCode)
            {
                // SoapFault returns the exception rather than throwing it, so a Receive timeout
                // leaves here as ReceiveTimeoutException.
                throw SoapFault(responseText, response.StatusCode, action);
            }
        }

        try
        {
            // A 2xx reply that is not valid XML becomes a TransportError with the parser's
            // message.
            return XDocument.Parse(responseText);
        }
        catch (Exception ex)
        {
            throw new CliException(ExitCodes.TransportError, $"réponse WinRM illisible de {_host.HostName} : {ex.Message}");
        }
    }

    /// <summary>
    /// Reads the fault code and a readable reason from a failed response and picks the exception to
    /// throw.
    /// </summary>
    private Exception SoapFault(string responseText, HttpStatusCode status, string action)
    {
        string? faultCode = null;
        string? message = null;
        try
        {
            var document = XDocument.Parse(responseText);
            faultCode = (string?)document.Descendants(Fault + "WSManFault").FirstOrDefault()?.Attribute("Code");
            var soapReason = document.Descendants(S + "Reason").Elements(S + "Text").FirstOrDefault()?.Value.Trim();
            var wsManMessage = document.Descendants(Fault + "Message").FirstOrDefault()?.Value.Trim();
            // The SOAP Reason text is preferred; the WSManFault Message is used only when no
            // Reason is present.
            message = soapReason ?? wsManMessage;
        }
        catch
        {
            // Réponse non XML : on retombe sur le code HTTP.
        }

        // The same fault code on any other action becomes a generic WinRM error.
        if (faultCode == OperationTimeoutFaultCode && action == ActionReceive)
        {
            // Silence côté shell distant : on se rend sur l'appelant qui gère le délai inactivité.
            return new ReceiveTimeoutException();
        }

        string detail = string.IsNullOrEmpty(message) ? "" : " : " + message;
        // Includes the HTTP status number, and the fault text when one was found.
        return new CliException(ExitCodes.TransportError, $"erreur WinRM de {_host.HostName} (HTTP {(int)status}){detail}");
    }

    /// <summary>
    /// Maps a failure raised by _http.Send into a CliException, checking first for a rejected
    /// certificate pin.
    /// </summary>
    private CliException ConnectionError(Exception ex)
    {
        // Checked first because a pin mismatch surfaces as an ordinary connection exception, and
        // only this flag shows the real cause.
        if (_thumbprintMismatch)
        {
            return new CliException(ExitCodes.TransportError,
                $"empreinte du certificat serveur inattendue pour {_alias} : {_presentedThumbprint} " +
                $"(attendue : {_host.CertificateThumbprint}). " +
                "Connexion refusée — vérifier le serveur puis corriger la configuration (`windows-client host add`).");
        }

        // Catches the cancellation from the token in Invoke, so a stalled request reads as a
        // timeout.
        if (ex is OperationCanceledException)
        {
            return new CliException(ExitCodes.TransportError, $"connexion WinRM impossible à {_endpoint} (délai dépassé).");
        }

        // The innermost exception usually carries the concrete socket or TLS reason.
        return new CliException(ExitCodes.TransportError, $"connexion WinRM impossible à {_endpoint} ({Root(ex).Message})");
    }

    /// <summary>
    /// Follows InnerException to the end: for A wrapping B wrapping C, C is returned.
    /// </summary>
    private static Exception Root(Exception exception)
    {
        while (exception.InnerException is not null)
        {
            exception = exception.InnerException;
        }
        return exception;
    }

    /// <summary>TOFU : mémorise l'empreinte effectivement présentée (pas une valeur déjà connue).</summary>
    private void PersistCapturedThumbprint()
    {
        // Saves only over SSL, only when a thumbprint was actually seen, and never replaces a
        // stored one.
        if (!_host.EffectiveUseSsl || _presentedThumbprint is null || !string.IsNullOrEmpty(_host.CertificateThumbprint))
        {
            return;
        }

        _host.CertificateThumbprint = _presentedThumbprint;
        // Writes the whole configuration, so later connections to this host require this exact
        // certificate.
        _configStore.Save();
        Terminal.Diagnostic("empreinte du certificat serveur enregistrée pour " + _alias + " : " + _presentedThumbprint);
    }
}
