/*
 * Loads, edits and saves the workstation policy as a JSON file of three pattern lists: allow, deny
 * and upload. Load falls back to a built-in deny floor when no file exists. Add, AddUpload and
 * Remove change the in-memory lists and then rewrite the whole file through Save. Duplicate checks
 * and removal ignore case, while upload matching is delegated to GlobMatcher.
 */
using System.Text.Json;

namespace WindowsClient.Console.Core;

/// <summary>
/// <c>policies.json</c> : plancher deny initial non vide, motifs allow, deny et upload cumulatifs (OR).
/// </summary>
public sealed class PolicyStore
{
    public const string FileName = "policies.json";

    /// <summary>Plancher livré : interdictions minimales d'opérations irréversibles.</summary>
    private static readonly string[] InitialDeny =
    [
        "Format-Volume*", "Clear-Disk*", "Remove-Partition*", "diskpart*", "Stop-Computer*", "Remove-Item -Recurse -Force C:\\*"
    ];

    /// <summary>
    /// Each list starts empty, so a file missing one of the keys still yields an empty list for it.
    /// </summary>
    private sealed class PolicyFile
    {
        public List<string> Allow { get; set; } = [];
        public List<string> Deny { get; set; } = [];
        public List<string> Upload { get; set; } = [];
    }

    public string Directory { get; }
    /// <summary>
    /// Save serializes these same list instances, so any change made to them by a caller is written
    /// by the next Save.
    /// </summary>
    public List<string> Allow { get; }
    public List<string> Deny { get; }
    public List<string> Upload { get; }

    private PolicyStore(string directory, List<string> allow, List<string> deny, List<string> upload)
    {
        Directory = directory;
        Allow = allow;
        Deny = deny;
        Upload = upload;
    }

    /// <summary>Chemin d'écriture du fichier de politique.</summary>
    public string FilePath => Path.Combine(Directory, FileName);

    public static PolicyStore Load(string directory)
    {
        // Reading uses the path from ConfigDirectory.ResolveReadFile, whereas Save writes to
        // FilePath. Without a file, the store starts with a copy of the deny floor, so later edits
        // never alter the static array.
        var path = ConfigDirectory.ResolveReadFile(directory, FileName);
        if (!File.Exists(path))
        {
            return new PolicyStore(directory, [], InitialDeny.ToList(), []);
        }
        try
        {
            var document = JsonSerializer.Deserialize<PolicyFile>(File.ReadAllText(path), JsonDefaults.Files);
            // A file holding JSON null, or a list left null, falls back to empty. An existing file
            // never receives the deny floor, even when its deny list is empty.
            return new PolicyStore(directory, document?.Allow ?? [], document?.Deny ?? [], document?.Upload ?? []);
        }
        catch (JsonException ex)
        {
            throw new CliException(CliExitCode.ConfigError, $"fichier de politique invalide ({path}) : {ex.Message}");
        }
    }

    /// <summary>Évaluation d'un chemin distant contre les motifs d'upload cumulatifs (aucun motif : <c>unknown</c>).</summary>
    public (PolicyDecisionEnum Decision, string? Matched) EvaluateUpload(string remotePath)
    {
        var matched = Upload.FirstOrDefault(pattern => GlobMatcher.IsMatch(pattern.Replace('/', '\\'), remotePath));
        return matched is not null
            ? (PolicyDecisionEnum.Allow, matched)
            : (PolicyDecisionEnum.Unknown, null);
    }

    /// <summary>
    /// Ajout d'un motif d'autorisation d'upload : refus d'un motif vide ; idempotence comme <see cref="Add"/>.
    /// </summary>
    public void AddUpload(string pattern)
    {
        // Unlike Add, a bare "*" is accepted here and there is no cross-check against the allow or
        // deny lists.
        pattern = pattern.Trim();
        if (pattern.Length == 0)
        {
            throw new CliException(CliExitCode.ParseError, "motif vide refusé.");
        }
        if (Upload.Any(p => string.Equals(p, pattern, StringComparison.OrdinalIgnoreCase)))
        {
            Terminal.Diagnostic($"motif déjà présent dans la liste upload : {pattern}");
            return;
        }
        Upload.Add(pattern);
        Save();
        Terminal.Diagnostic($"motif ajouté à la liste upload : {pattern}");
    }

    /// <summary>
    /// Ajout idempotent : refus d'un motif vide ou réduit à <c>*</c> ; un motif déclaré dans la
    /// liste opposée est refusé explicitement.
    /// </summary>
    public void Add(string pattern, bool toAllowList)
    {
        pattern = pattern.Trim();
        // A bare "*" would match every segment. A pattern already in the opposite list is refused
        // rather than moved, so no pattern can be both allowed and denied.
        if (pattern.Length == 0 || pattern == "*")
        {
            throw new CliException(CliExitCode.ParseError, "motif refusé : un motif vide ou réduit à `*` viderait la politique de son sens.");
        }
        var target = toAllowList ? Allow : Deny;
        var opposite = toAllowList ? Deny : Allow;
        var targetName = toAllowList ? "allow" : "deny";
        if (opposite.Any(p => string.Equals(p, pattern, StringComparison.OrdinalIgnoreCase)))
        {
            throw new CliException(CliExitCode.ParseError,
                $"le motif figure déjà dans la liste {(toAllowList ? "deny" : "allow")} — retirer d'abord avec `windows-client policy remove '{pattern}'`.");
        }
        // A duplicate, ignoring case, is reported and skipped without rewriting the file.
        if (target.Any(p => string.Equals(p, pattern, StringComparison.OrdinalIgnoreCase)))
        {
            Terminal.Diagnostic($"motif déjà présent dans la liste {targetName} : {pattern}");
            return;
        }
        target.Add(pattern);
        Save();
        Terminal.Diagnostic($"motif ajouté à la liste {targetName} : {pattern}");
    }

    public void Remove(string pattern)
    {
        pattern = pattern.Trim();
        // Removal applies to all three lists at once, ignoring case. The counts are summed so the
        // file is rewritten only if something was removed.
        var removed = Allow.RemoveAll(p => string.Equals(p, pattern, StringComparison.OrdinalIgnoreCase))
                      + Deny.RemoveAll(p => string.Equals(p, pattern, StringComparison.OrdinalIgnoreCase))
                      + Upload.RemoveAll(p => string.Equals(p, pattern, StringComparison.OrdinalIgnoreCase));
        if (removed == 0)
        {
            Terminal.Diagnostic($"motif absent de la politique : {pattern}");
            return;
        }
        Save();
        Terminal.Diagnostic($"motif retiré : {pattern}");
    }

    public void Save()
    {
        // The directory is created first so a first save works. The file is rewritten whole with a
        // trailing newline.
        System.IO.Directory.CreateDirectory(Directory);
        var document = new PolicyFile { Allow = Allow, Deny = Deny, Upload = Upload };
        File.WriteAllText(FilePath, JsonSerializer.Serialize(document, JsonDefaults.Files) + Environment.NewLine);
    }
}
