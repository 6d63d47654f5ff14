/*
 * Appends one compact JSON line per event to debug.log under ConfigDirectory.LogRoot.
 * RecordTransfer writes a transfer entry directly. DebugTrace collects a remote execution's stdout
 * and stderr in two capped buffers, starting when it is created. It writes one exec entry, either
 * on Complete or, if Complete was never called, on Dispose. Because of the _written flag, a trace
 * wrapped in using that calls Complete writes nothing more when it is disposed.
 */
using System.Diagnostics;
using System.Text.Json;

namespace WindowsClient.Console.Core;

/// <summary>Journal de débogage (<c>ConfigDirectory.LogRoot/debug.log</c>) : une ligne JSON par exécution ou transfert.</summary>
public static class DebugLog
{
    public const string FileName = "debug.log";

    public static void RecordTransfer(string alias, string localPath, string remotePath, FileMetadata metadata) =>
        Append(new { time = DateTime.UtcNow, kind = "transfer", alias, localPath, remotePath, metadata.Length, metadata.Sha256 });

    internal static void Append(object entry)
    {
        // The directory is created before every append, and File.AppendAllText creates debug.log
        // if it is absent.
        Directory.CreateDirectory(ConfigDirectory.LogRoot);
        File.AppendAllText(Path.Combine(ConfigDirectory.LogRoot, FileName),
            JsonSerializer.Serialize(entry, JsonDefaults.Output) + Environment.NewLine);
    }
}

/// <summary>
/// Trace d'une exécution distante pour le journal de débogage : sorties conservées jusqu'à
/// <see cref="CappedBuffer.SessionLogMaxBytes"/>, entrée écrite par <see cref="Complete"/>, ou à la
/// libération (marquée interrompue) si Complete n'a jamais été appelé.
/// </summary>
public sealed class DebugTrace : IDisposable
{
    private readonly string _alias;
    private readonly string _transport;
    private readonly string _command;
    private readonly Stopwatch _stopwatch = Stopwatch.StartNew();
    private readonly CappedBuffer _stdout = new(CappedBuffer.SessionLogMaxBytes);
    private readonly CappedBuffer _stderr = new(CappedBuffer.SessionLogMaxBytes);
    /// <summary>
    /// Set by the first Write, so later Complete or Dispose calls return without logging a second
    /// entry.
    /// </summary>
    private bool _written;

    private DebugTrace(string alias, string transport, string command)
    {
        _alias = alias;
        _transport = transport;
        _command = command;
    }

    public static DebugTrace Begin(string alias, string transport, string command) => new(alias, transport, command);

    public void WriteStdout(byte[] buffer, int count) => _stdout.Write(buffer, count);

    public void WriteStderr(byte[] buffer, int count) => _stderr.Write(buffer, count);

    public void Complete(int? exitCode, bool timedOut) => Write(exitCode, timedOut, interrupted: false);

    /// <summary>
    /// With no earlier Complete, this logs exitCode null, timedOut false and interrupted true.
    /// </summary>
    public void Dispose() => Write(null, false, interrupted: true);

    private void Write(int? exitCode, bool timedOut, bool interrupted)
    {
        if (_written)
        {
            return;
        }
        _written = true;
        DebugLog.Append(new
        {
            time = DateTime.UtcNow,
            kind = "exec",
            alias = _alias,
            transport = _transport,
            command = _command,
            exitCode,
            timedOut,
            interrupted,
            durationMs = _stopwatch.ElapsedMilliseconds,
            stdout = _stdout.Text(),
            stderr = _stderr.Text(),
            truncated = _stdout.Truncated || _stderr.Truncated,
        });
    }
}
