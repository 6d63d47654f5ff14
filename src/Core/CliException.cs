namespace WindowsClient.Console.Core;

/// <summary>
/// Erreur du CLI portant son code de sortie (spec §19 : 250 config,
/// 251 transport/timeout, 252 usage, 253 consentement, 254 policy, 255 transfert).
/// </summary>
public sealed class CliException : Exception
{
    public CliException(int exitCode, string message)
        : base(message)
    {
        ExitCode = exitCode;
    }

    public int ExitCode { get; }
}
