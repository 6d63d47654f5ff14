namespace WindowsClient.Console.Core;

/// <summary>Codes de sortie des erreurs levées par la politique et les transports (voir Program).</summary>
public static class CliExitCode
{
    public const int ConfigError = ExitCodes.ConfigError;
    public const int ParseError = ExitCodes.ClientError;
    public const int TransportError = ExitCodes.TransportError;
}

/// <summary>Codes de sortie du CLI (table de <c>--help</c>).</summary>
public static class ExitCodes
{
    public const int Success = 0;
    public const int ConfigError = 250;
    public const int ClientError = 252;
    public const int PolicyUnknown = 253;
    public const int PolicyDenied = 254;
    public const int TransportError = 255;

    /// <summary>Code distant propagé : 0 à 249 tels quels, tout autre (négatif ou au-delà) devient 249.</summary>
    public static int ClampRemote(int remoteExitCode) => remoteExitCode is >= 0 and <= 249 ? remoteExitCode : 249;
}

/// <summary>Codes de sortie de upload et session.</summary>
public enum ExitCode
{
    Success = ExitCodes.Success,
    ConfigError = ExitCodes.ConfigError,
    UsageError = ExitCodes.ClientError,
    UploadNotAllowed = ExitCodes.PolicyUnknown,
}
