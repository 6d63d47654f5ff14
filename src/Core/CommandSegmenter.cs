/*
 * Splits a command line into segments that are each checked alone, cutting at ;, &, |, newline or
 * carriage return outside quotes, and flags each segment holding $( outside single quotes. Split
 * tracks quote state and backtick escapes, passes each piece through Normalize via the local
 * Flush, and drops pieces that normalize to empty.
 */
namespace WindowsClient.Console.Core;

/// <summary>
/// Segment de commande à évaluer isolément (spec §10 : chaque segment doit
/// matcher seul). <c>HasSubstitution</c> signale une substitution shell
/// (<c>$(…)</c>) hors guillemets simples.
/// </summary>
public sealed record CommandSegment(string Text, bool HasSubstitution);

public static class CommandSegmenter
{
    public static IReadOnlyList<CommandSegment> Split(string command)
    {
        var segments = new List<CommandSegment>();
        var current = new System.Text.StringBuilder();
        bool hasSubstitution = false;

        // Resetting hasSubstitution here ties the flag to the segment that held the $(. Empty
        // text, as between the two & of 'a && b', adds nothing, so that input yields 'a' and 'b'.
        void Flush()
        {
            string text = Normalize(current.ToString());
            if (text.Length > 0)
            {
                segments.Add(new CommandSegment(text, hasSubstitution));
            }
            current.Clear();
            hasSubstitution = false;
        }

        bool inSingle = false;
        bool inDouble = false;
        for (int i = 0; i < command.Length; i++)
        {
            char c = command[i];
            // A backtick outside single quotes takes the next character with it and skips quote
            // and separator handling, so `; stays inside the segment; a trailing backtick is kept
            // as an ordinary character.
            if (c == '`' && !inSingle && i + 1 < command.Length)
            {
                current.Append(c).Append(command[i + 1]);
                i++;
                continue;
            }
            if (c == '\'' && !inDouble)
            {
                inSingle = !inSingle;
            }
            else if (c == '"' && !inSingle)
            {
                inDouble = !inDouble;
            }
            // Also set inside double quotes, where PowerShell still expands $(...); only single
            // quotes suppress the flag.
            if (!inSingle && c == '$' && i + 1 < command.Length && command[i + 1] == '(')
            {
                hasSubstitution = true;
            }
            bool boundary = !inSingle && !inDouble && (c == ';' || c == '&' || c == '|' || c == '\n' || c == '\r');
            if (boundary)
            {
                Flush();
                continue;
            }
            current.Append(c);
        }
        Flush();
        return segments;
    }

    /// <summary>
    /// Normalise un segment (evidence 04 B-16) : espaces de tête et de fin
    /// retirés, espaces et tabulations hors guillemets compactés en un seul
    /// espace, guillemets conservés tels quels.
    /// </summary>
    public static string Normalize(string segment)
    {
        var result = new System.Text.StringBuilder();
        bool inSingle = false;
        bool inDouble = false;
        bool pendingSpace = false;
        string trimmed = segment.Trim();
        for (int i = 0; i < trimmed.Length; i++)
        {
            char c = trimmed[i];
            // Runs of spaces and tabs outside quotes become one pending space, written only before
            // the next kept character; with the input trimmed first, no space lands at either end.
            // Example: Get-Item   'a  b' gives Get-Item 'a  b'.
            if (!inSingle && !inDouble && (c == ' ' || c == '\t'))
            {
                pendingSpace = true;
                continue;
            }
            if (pendingSpace)
            {
                result.Append(' ');
                pendingSpace = false;
            }
            if (c == '\'' && !inDouble)
            {
                inSingle = !inSingle;
            }
            else if (c == '"' && !inSingle)
            {
                inDouble = !inDouble;
            }
            result.Append(c);
        }
        return result.ToString();
    }
}
