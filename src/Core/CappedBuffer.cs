namespace WindowsClient.Console.Core;

/// <summary>
/// Tampon de capture stdout/stderr borné (INV-13) : écritures accumulées
/// jusqu'à <see cref="_maxBytes"/>, puis <see cref="Truncated"/> passe à
/// vrai et le reste est rejeté (l'appelant continue de vider le flux sans le
/// conserver). Aucune exception : la troncature se signale via
/// <see cref="Truncated"/> (E06), jamais une erreur.
/// </summary>
public sealed class CappedBuffer
{
    /// <summary>Bornes des sorties terminal (STDOUT_JSON_MAX/STDERR_LOG_MAX).</summary>
    public const int JsonOutputMaxBytes = 1_048_576;

    /// <summary>Bornes du journal de session (STDOUT_LOG_MAX/STDERR_LOG_MAX).</summary>
    public const int SessionLogMaxBytes = 65_536;

    private readonly int _maxBytes;
    private readonly MemoryStream _stream;

    public CappedBuffer(int maxBytes = JsonOutputMaxBytes)
    {
        _maxBytes = maxBytes;
        _stream = new MemoryStream();
    }

    public bool Truncated { get; private set; }

    public void Write(byte[] buffer, int count)
    {
        int remaining = _maxBytes - (int)_stream.Length;
        if (remaining <= 0)
        {
            Truncated = Truncated || count > 0;
            return;
        }
        int accepted = Math.Min(remaining, count);
        _stream.Write(buffer, 0, accepted);
        if (accepted < count)
        {
            Truncated = true;
        }
    }

    public string Text() => System.Text.Encoding.UTF8.GetString(_stream.GetBuffer(), 0, (int)_stream.Length);
}
