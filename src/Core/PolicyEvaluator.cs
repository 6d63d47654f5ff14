using System.Text.RegularExpressions;

namespace WindowsClient.Console.Core;

/// <summary>Décision de la politique du poste pour un segment de commande.</summary>
public sealed record SegmentEvaluation(string Segment, PolicyDecisionEnum Decision, string? MatchedRule);

/// <summary>Évaluation globale de la commande. <paramref name="MatchedRule"/> : motif deny ou allow qui décide l'évaluation.</summary>
public sealed record PolicyEvaluation(PolicyDecisionEnum Decision, string? MatchedRule, IReadOnlyList<SegmentEvaluation> Segments);

/// <summary>
/// Évaluation des segments d'une commande contre la politique du poste : refus dur sur motif deny, autorisation sur
/// motif allow, escalade (<c>unknown</c>) pour le reste.
/// </summary>
public static partial class PolicyEvaluator
{
    /// <summary>
    /// Invocation dynamique (<c>iex</c> / <c>Invoke-Expression</c>) : jamais autorisée par un motif allow, escaladée
    /// comme une commande à substitution.
    /// </summary>
    [GeneratedRegex(@"(^|[^\w-])(iex|invoke-expression)($|[^\w-])", RegexOptions.IgnoreCase)]
    private static partial Regex InvokeExpressionRegex();

    public static PolicyEvaluation Evaluate(PolicyStore policy, string command)
    {
        var segments = CommandSegmenter.Split(command);
        if (segments.Count == 0)
        {
            throw new CliException(CliExitCode.ParseError, "commande vide.");
        }
        var evaluations = segments.Select(segment => EvaluateSegment(policy, segment)).ToList();
        // This relies on the enum order placing Deny highest and Allow lowest: one denied segment
        // denies the whole command, and Allow stands only if every segment is allowed.
        var max = evaluations.Max(e => e.Decision);
        var matched = max switch
        {
            PolicyDecisionEnum.Deny => evaluations.First(e => e.Decision == PolicyDecisionEnum.Deny).MatchedRule,
            PolicyDecisionEnum.Allow => evaluations[0].MatchedRule,
            _ => null
        };
        return new PolicyEvaluation(max, matched, evaluations);
    }

    private static SegmentEvaluation EvaluateSegment(PolicyStore policy, CommandSegment segment)
    {
        // Deny is checked before the substitution and invoke checks, so a denied pattern always
        // yields a hard refusal and never an escalation.
        var denied = policy.Deny.FirstOrDefault(pattern => GlobMatcher.IsMatch(pattern, segment.Text));
        if (denied is not null)
        {
            return new SegmentEvaluation(segment.Text, PolicyDecisionEnum.Deny, denied);
        }
        // A substitution or an iex call escalates even when an allow pattern would match, because
        // its real content is only known at run time.
        if (segment.HasSubstitution || InvokeExpressionRegex().IsMatch(segment.Text))
        {
            return new SegmentEvaluation(segment.Text, PolicyDecisionEnum.Unknown, null);
        }
        var allowed = policy.Allow.FirstOrDefault(pattern => GlobMatcher.IsMatch(pattern, segment.Text));
        return allowed is not null
            ? new SegmentEvaluation(segment.Text, PolicyDecisionEnum.Allow, allowed)
            : new SegmentEvaluation(segment.Text, PolicyDecisionEnum.Unknown, null);
    }
}
