namespace WindowsClient.Console.Core;

/// <summary>
/// Normalisation/validation des chemins distants passés par l'appelant. Les séparateurs sont
/// normalisés en antislash (le transport SFTP Windows accepte les deux). Refuse `.`/`..` (E06).
/// </summary>
public static class RemotePath
{
    /// <summary>
    /// Normalise un chemin Windows absolu (`C:\…`) ou UNC (`\\serveur\partage\…`) ; refuse `.`/`..` (E06),
    /// la liste d'autorisation et la liste de refus s'évaluant sur un chemin littéral.
    /// </summary>
    public static string Normalize(string remotePath)
    {
        // Trim and convert '/' to '\' first, so whitespace-only input hits the empty check and
        // both separator styles take the same path.
        string slashes = remotePath.Trim().Replace('/', '\\');
        if (slashes.Length == 0)
        {
            throw new CliException(ExitCodes.ClientError, "chemin distant vide.");
        }

        bool unc = slashes.StartsWith(@"\\", StringComparison.Ordinal);
        string core = unc ? slashes[2..] : slashes;
        // Record the trailing separator before the split drops empty segments, so it can be
        // restored on output.
        bool trailing = core.EndsWith('\\');
        // Empty segments are dropped, so doubled separators collapse: "C:\a\\b" becomes "C:\a\b".
        List<string> segments = core.Split('\\').Where(s => s.Length > 0).ToList();
        // `.`/`..` interdits (E06) : la liste d'autorisation et la liste de refus s'évaluent sur un
        // chemin littéral.
        if (segments.Any(s => s is "." or ".."))
        {
            throw new CliException(ExitCodes.ClientError, "chemin distant invalide : " + remotePath + " (segments `.`/`..` refusés — la liste d'autorisation s'évalue sur un chemin littéral, E06).");
        }

        if (unc)
        {
            // A UNC path needs at least a server and a share: "\\srv" alone is rejected.
            if (segments.Count < 2)
            {
                throw new CliException(ExitCodes.ClientError, "chemin distant invalide : " + remotePath + " (chemin UNC incomplet — \\\\serveur\\partage\\… attendu).");
            }

            return @"\\" + string.Join('\\', segments) + (trailing ? @"\" : "");
        }

        string drive = segments.Count > 0 ? segments[0] : "";
        // The StartsWith check rejects a bare "C:" and drive-relative "C:dir", which the segment
        // test alone would accept.
        if (drive.Length != 2 || !char.IsAsciiLetter(drive[0]) || drive[1] != ':'
            || !core.StartsWith(drive + '\\', StringComparison.Ordinal))
        {
            throw new CliException(ExitCodes.ClientError, "chemin distant invalide : " + remotePath + " (chemin Windows absolu attendu, ex. C:\\dossier\\fichier ou \\\\serveur\\partage\\fichier).");
        }

        List<string> rest = segments.Skip(1).ToList();
        // Example: "C:/a//b/" gives "C:\a\b\"; "C:\" gives "C:\", because with no further segments
        // no second separator is added.
        return drive + "\\" + string.Join('\\', rest) + (rest.Count > 0 && trailing ? @"\" : "");
    }

    /// <summary>Vrai si le chemin normalisé se termine par un séparateur Windows ('\').</summary>
    public static bool EndsWithSeparator(string normalizedPath) => normalizedPath.EndsWith('\\');

    /// <summary>
    /// true si le chemin normalisé est une racine Windows ('C:\' ou '\\srv\share').
    /// </summary>
    public static bool IsRoot(string normalizedPath) =>
        normalizedPath is [_, ':', '\\']
        || (normalizedPath.StartsWith(@"\\", StringComparison.Ordinal)
            && normalizedPath[2..].TrimEnd('\\').Split('\\').Length == 2); // UNC : \\srv\partage (racine du partage)

    /// <summary>
    /// Retire l'antislash TERMINAL d'un chemin NORMALISÉ en préservant une racine de lecteur : `C:\` seul
    /// n'est pas réduit à `C:`.
    /// </summary>
    public static string TrimTrailingSeparator(string normalizedPath) =>
        normalizedPath is [_, ':', _]
            ? normalizedPath
            : normalizedPath.TrimEnd('\\');

    /// <summary>Chemin enfant `dir\nom` (l'antislash terminal éventuel de `dir` n'est pas répété).</summary>
    public static string Combine(string directory, string fileName) =>
        TrimTrailingSeparator(directory).TrimEnd('\\') + @"\" + fileName;

    /// <summary>
    /// Dossier parent d'un chemin distant normalisé ; null pour une racine ou un chemin sans séparateur.
    /// </summary>
    public static string? Parent(string normalizedPath)
    {
        // A drive root keeps its separator here, so "C:\" reaches IsRoot intact and returns null.
        string trimmed = TrimTrailingSeparator(normalizedPath);
        if (IsRoot(trimmed))
        {
            return null;
        }

        int index = trimmed.LastIndexOf('\\');
        if (index < 0)
        {
            return null;
        }

        // The separator right after "C:" is kept, so the parent of "C:\a" is "C:\", not "C:".
        return index == 2 && trimmed[1] == ':' ? trimmed[..3] : trimmed[..index];
    }

    /// <summary>
    /// Chemin absolu SFTP d'un chemin distant normalisé : séparateurs `\`→`/`,
    /// + `/` initial s'il n'y est pas déjà.
    /// </summary>
    public static string ToSftp(string normalizedPath)
    {
        // Example: "C:\dir\f.txt" becomes "/C:/dir/f.txt".
        string slashes = normalizedPath.Replace('\\', '/');
        return slashes.StartsWith('/') ? slashes : "/" + slashes;
    }
}
