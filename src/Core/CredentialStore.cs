/*
 * Keeps each host's secrets in memory, keyed by alias, after one read of credentials.json, and
 * rewrites the whole file after each change. Load gets its read path from
 * ConfigDirectory.ResolveReadFile, but Save always writes FileName inside the directory passed to
 * Load. A missing file gives an empty store, and nothing is written until Set or Remove changes
 * it. Require turns an unknown alias into a configuration error that tells the user to declare the
 * host again.
 */
using System.Text.Json;

namespace WindowsClient.Console.Core;

/// <summary>Secret d'un hôte (mot de passe, ou texte de la clé privée et sa passphrase). Jamais affiché ni journalisé.</summary>
public sealed class HostCredential
{
    public string? Password { get; set; }
    public string? PrivateKey { get; set; }
    public string? Passphrase { get; set; }
}

/// <summary>Lecture et écriture de credentials.json : secrets des hôtes déclarés, par alias.</summary>
public sealed class CredentialStore
{
    public const string FileName = "credentials.json";

    private readonly string _directory;
    private readonly Dictionary<string, HostCredential> _credentials;

    private CredentialStore(string directory, Dictionary<string, HostCredential> credentials)
    {
        _directory = directory;
        _credentials = credentials;
    }

    public static CredentialStore Load(string directory)
    {
        string filePath = ConfigDirectory.ResolveReadFile(directory, FileName);
        // A missing file is not an error: the store starts empty, with ordinal, case-sensitive
        // alias keys.
        if (!File.Exists(filePath))
        {
            return new CredentialStore(directory, new Dictionary<string, HostCredential>(StringComparer.Ordinal));
        }
        try
        {
            var credentials = JsonSerializer.Deserialize<Dictionary<string, HostCredential>>(
                File.ReadAllText(filePath), JsonDefaults.Files);
            // A file holding the JSON literal null deserializes to null and is treated as an empty
            // store.
            return new CredentialStore(directory, credentials ?? new Dictionary<string, HostCredential>(StringComparer.Ordinal));
        }
        catch (JsonException e)
        {
            // Only malformed JSON becomes exit code 250; I/O errors from reading the file are not
            // caught here.
            throw new CliException(ExitCodes.ConfigError, "fichier d'identifiants invalide (" + filePath + ") : " + e.Message);
        }
    }

    public HostCredential Require(string alias)
    {
        if (!_credentials.TryGetValue(alias, out HostCredential? credential))
        {
            throw new CliException(ExitCodes.ConfigError, "aucun identifiant enregistré pour l'hôte " + alias + " — re-déclarer l'hôte (`windows-client host add`).");
        }
        return credential;
    }

    public void Set(string alias, HostCredential credential)
    {
        // Assigning through the indexer replaces any entry already stored for the alias; the full
        // dictionary is then saved.
        _credentials[alias] = credential;
        Save();
    }

    public void Remove(string alias)
    {
        // An unknown alias leaves the file untouched.
        if (_credentials.Remove(alias))
        {
            Save();
        }
    }

    private void Save()
    {
        Directory.CreateDirectory(_directory);
        File.WriteAllText(
            Path.Combine(_directory, FileName),
            JsonSerializer.Serialize(_credentials, JsonDefaults.Files) + Environment.NewLine);
    }
}
