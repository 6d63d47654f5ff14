using System.Text.RegularExpressions;

namespace WindowsClient.Console.Core;

/// <summary>Motifs de politique : tout le texte doit correspondre, <c>*</c> = toute suite de caractères, le reste littéral, casse ignorée.</summary>
public static class GlobMatcher
{
    public static bool IsMatch(string pattern, string text)
    {
        string regex = "^" + string.Join(".*", pattern.Split('*').Select(Regex.Escape)) + @"\z";
        return Regex.IsMatch(text, regex, RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant);
    }
}
