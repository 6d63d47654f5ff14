namespace WindowsClient.Console.Core;

/// <summary>Résultat d'<c>exec --json</c>.</summary>
public sealed record ExecutionResult(
    string Host,
    string Command,
    PolicyDecisionEnum Decision,
    string? MatchedRule,
    int? RemoteExitCode,
    string Stdout,
    string Stderr,
    bool Truncated,
    long DurationMs,
    bool TimedOut);
