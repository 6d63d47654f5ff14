using WindowsClient.Console.Core;
using System.Text.Json;

namespace WindowsClient.Console.Commands;

/// <summary>
/// `windows-client policy check / allow / deny / allow-upload / remove / list` —
/// la politique locale, seul gardien de l'exécution (RFC-001 §5.3, §5.1.3).
/// </summary>
public static class PolicyCommand
{
    // `policy add` devient `policy allow`, `-stdin` devient
    // `-pattern-stdin`, seule forme acceptée.
    private const string PatternStdin = "--pattern-stdin";
    private const string CommandStdin = "--command-stdin";

    public static int Run(IReadOnlyList<string> args, string configDirectory)
    {
        if (args.Count == 0)
        {
            throw new CliException(
                ExitCodes.ClientError, "sous-commande policy manquante (check, allow, deny, allow-upload, remove, list).");
        }

        // The policy is loaded before the subcommand is checked, so an unreadable policy fails
        // even an unknown subcommand.
        var policy = PolicyStore.Load(configDirectory);
        var rest = args.Skip(1).ToList();

        switch (args[0])
        {
            case "check":
                return Check(
                    policy,
                    SingleText(rest, CommandStdin, "commande PowerShell", "policy check (<commande> | --command-stdin)"));
            case "allow":
                policy.Add(
                    SingleText(rest, PatternStdin, "motif", "policy allow (<motif> | --pattern-stdin)"),
                    toAllowList: true);
                // The Add, AddUpload and Remove calls are expected to persist their own changes,
                // because Run returns right after them.
                return ExitCodes.Success;
            case "deny":
                policy.Add(
                    SingleText(rest, PatternStdin, "motif", "policy deny (<motif> | --pattern-stdin)"),
                    toAllowList: false);
                return ExitCodes.Success;
            case "allow-upload":
                policy.AddUpload(
                    SingleText(rest, PatternStdin, "motif distant", "policy allow-upload (<motif-distant> | --pattern-stdin)"));
                return ExitCodes.Success;
            case "remove":
                policy.Remove(
                    SingleText(rest, PatternStdin, "motif", "policy remove (<motif> | --pattern-stdin)"));
                return ExitCodes.Success;
            case "list":
                return List(policy, rest.Contains("--json"));
            default:
                throw new CliException(
                    ExitCodes.ClientError, $"sous-commande policy inconnue : {args[0]}");
        }
    }

    /// <summary>Suggestion de PAIRE autorisation/interdiction depuis une commande.</summary>
    public static IEnumerable<string> SuggestRules(string command)
    {
        // Une commande contenant un guillemet double ne peut pas être suggérée sûrement
        // en argument inline : le motif passe alors par stdin.
        if (command.Contains('"'))
        {
            // The suggestion uses a PowerShell here-string, whose single-quote form leaves the
            // command unexpanded.
            yield return "la commande contient un guillemet double — passer le motif sur stdin :";
            yield return "@'";
            yield return command;
            yield return "'@ | windows-client policy allow --pattern-stdin   # autoriser toujours";
            yield return "(même forme avec `policy deny` pour refuser toujours)";
            yield break;
        }

        // The command is wrapped in single quotes by SingleQuoted, so a single quote inside it
        // cannot end the quoting early.
        yield return $"windows-client policy allow {SingleQuoted(command)}   # autoriser toujours";
        yield return $"windows-client policy deny  {SingleQuoted(command)}   # refuser toujours";
    }

    /// <summary>
    /// Texte entre guillemets simples, à coller dans PowerShell : un guillemet simple intérieur y est
    /// doublé, comme PowerShell le lit dans une chaîne entre guillemets simples.
    /// </summary>
    internal static string SingleQuoted(string text) => "'" + text.Replace("'", "''") + "'";

    private static int Check(PolicyStore policy, string command)
    {
        var evaluation = PolicyEvaluator.Evaluate(policy, command);

        foreach (var segment in evaluation.Segments)
        {
            var rulePart = segment.MatchedRule is null ? "" : $"  (règle : {segment.MatchedRule})";
            Terminal.Out($"{segment.Decision.ToString().ToLowerInvariant(),-8} {segment.Segment}{rulePart}");
        }

        // Any decision other than allow or deny, such as unknown, gets its own exit code, so
        // scripts can tell an unmatched command from a refused one.
        return evaluation.Decision switch
        {
            PolicyDecisionEnum.Allow => ExitCodes.Success,
            PolicyDecisionEnum.Deny => ExitCodes.PolicyDenied,
            _ => ExitCodes.PolicyUnknown,
        };
    }

    private static int List(PolicyStore policy, bool json)
    {
        if (json)
        {
            // Forme figée (RFC-001 §5.3.4) : trois tableaux triés.
            var payload = new
            {
                allow = policy.Allow.Order().ToList(),
                deny = policy.Deny.Order().ToList(),
                upload = policy.Upload.Order().ToList(),
            };

            Terminal.Out(JsonSerializer.Serialize(payload, JsonDefaults.Output));
            return ExitCodes.Success;
        }

        PrintSection("allow", policy.Allow);
        PrintSection("deny", policy.Deny);
        PrintSection("upload", policy.Upload);

        return ExitCodes.Success;
    }

    private static void PrintSection(string name, IReadOnlyCollection<string> patterns)
    {
        Terminal.Out($"{name}:");
        if (patterns.Count == 0)
        {
            Terminal.Out("  (vide)");
            return;
        }

        // The default string order is used here, so the text listing follows the same order as the
        // JSON output.
        foreach (var pattern in patterns.Order())
        {
            Terminal.Out($"  {pattern}");
        }
    }

    /// <summary>Texte d'une source unique : les arguments ou stdin, jamais les deux.</summary>
    private static string SingleText(IReadOnlyList<string> args, string stdinOption, string label, string usage)
    {
        if (args.Contains(stdinOption))
        {
            // --pattern-stdin or --command-stdin must be the only argument, so a pattern can never
            // be assembled from two sources.
            if (args.Count > 1)
            {
                throw new CliException(
                    ExitCodes.ClientError, $"{stdinOption} exclut tout autre argument — usage : {usage}");
            }

            // The label names what is expected on stdin; there is no usage example here, unlike
            // the prompt used by host add.
            return Terminal.ReadFromStdin(label, null);
        }

        if (args.Count == 0)
        {
            throw new CliException(ExitCodes.ClientError, $"usage : {usage}");
        }

        // "policy allow $(…)" : le shell fragmente sur les espaces — recoller.
        return string.Join(' ', args);
    }
}
