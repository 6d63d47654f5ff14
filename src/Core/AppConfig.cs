namespace WindowsClient.Console.Core;

/// <summary>Contenu de config.json : défauts globaux et hôtes déclarés.</summary>
public sealed class AppConfig
{
    public AppDefaults Defaults { get; set; } = new AppDefaults();

    public Dictionary<string, HostConfig> Hosts { get; set; } = new Dictionary<string, HostConfig>(StringComparer.Ordinal);
}

/// <summary>Défauts globaux (config.json).</summary>
public sealed class AppDefaults
{
    public int TimeoutSeconds { get; set; } = 300;
    public int ConnectTimeoutSeconds { get; set; } = 10;

    /// <summary>
    /// Inactivité (minutes) au-delà de laquelle une session expire et sa
    /// connexion est fermée à son prochain usage (spec 19 §1.4).
    /// </summary>
    public int SessionInactivityMinutes { get; set; } = 10;
}

/// <summary>Un hôte Windows distant (spec §16.1). Secret jamais loggué.</summary>
public sealed class HostConfig
{
    public HostTypeEnum Type { get; set; }
    public string? HostName { get; set; }
    public int? Port { get; set; }
    public bool? UseSsl { get; set; }
    public string? UserName { get; set; }
    public AuthMethodEnum? AuthMethod { get; set; }
    public string? CertificateThumbprint { get; set; }
    public string? HostKeyFingerprint { get; set; }
    public ShellEnum? Shell { get; set; }

    [System.Text.Json.Serialization.JsonIgnore]
    public bool EffectiveUseSsl => UseSsl ?? false;

    [System.Text.Json.Serialization.JsonIgnore]
    public int EffectivePort => Port ?? (Type == HostTypeEnum.Openssh ? 22 : (EffectiveUseSsl ? 5986 : 5985));

    [System.Text.Json.Serialization.JsonIgnore]
    public ShellEnum EffectiveShell => Shell ?? ShellEnum.Powershell;

    /// <summary>
    /// Transport affiché par <c>host test/list --json</c> (<c>winrm http</c> /
    /// <c>winrm https</c> / <c>openssh</c>).
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string Transport =>
        Type == HostTypeEnum.Openssh ? "openssh" : (EffectiveUseSsl ? "winrm https" : "winrm http");

    /// <summary>E-18 : cohérence des champs obligatoires par type.</summary>
    public void Validate(string alias)
    {
        if (string.IsNullOrEmpty(HostName) || string.IsNullOrEmpty(UserName) || AuthMethod is null)
        {
            throw new CliException(
                ExitCodes.ConfigError,
                "hôte " + alias + " incomplet (hostName/userName/authMethod) — re-déclarer l'hôte (`windows-client host add`).");
        }
        bool compatible = Type == HostTypeEnum.Winrm
            ? AuthMethod is AuthMethodEnum.Negotiate or AuthMethodEnum.Basic
            : AuthMethod is AuthMethodEnum.PrivateKey or AuthMethodEnum.Password;
        if (!compatible)
        {
            throw new CliException(
                ExitCodes.ConfigError,
                "méthode d'authentification "
                    + AuthMethod.ToString()!.ToLowerInvariant()
                    + " incompatible avec le type "
                    + Type.ToString().ToLowerInvariant()
                    + " de l'hôte "
                    + alias
                    + ".");
        }
        // Le durcissement WinRM exige basic sur HTTPS uniquement (spec §7)
        // ET que le canal basic soit chiffré : sans --ssl, basic partirait
        // en clair ; l'hôte est invalide (re-déclaration requise, E02).
        if (Type == HostTypeEnum.Winrm && AuthMethod == AuthMethodEnum.Basic && !EffectiveUseSsl)
        {
            throw new CliException(
                ExitCodes.ConfigError,
                "l'hôte "
                    + alias
                    + " utilise basic sans https — re-déclarer l'hôte avec --ssl (E02).");
        }
    }
}

/// <summary>Lecture et écriture de config.json.</summary>
public sealed class AppConfigStore
{
    public const string FileName = "config.json";

    private AppConfigStore(string directory, AppConfig config)
    {
        Directory = directory;
        Config = config;
    }

    public string Directory { get; }
    public string FilePath => Path.Combine(Directory, FileName);
    public AppConfig Config { get; }

    public static AppConfigStore Load(string directory)
    {
        // E-08 : lecture avec repli éventuel sur le répertoire de l'exécutable.
        string filePath = ConfigDirectory.ResolveReadFile(directory, FileName);
        if (!File.Exists(filePath))
        {
            // Pas de config.json : configuration vide.
            return new AppConfigStore(directory, new AppConfig());
        }
        try
        {
            var config = System.Text.Json.JsonSerializer.Deserialize<AppConfig>(
                File.ReadAllText(filePath),
                JsonDefaults.Files);
            return new AppConfigStore(directory, config ?? new AppConfig());
        }
        catch (System.Text.Json.JsonException e)
        {
            throw new CliException(ExitCodes.ConfigError, "fichier de configuration invalide (" + filePath + ") : " + e.Message);
        }
    }

    public HostConfig GetHost(string alias)
    {
        if (!Config.Hosts.TryGetValue(alias, out HostConfig? host))
        {
            throw new CliException(ExitCodes.ConfigError, "hôte inconnu : " + alias + " (voir `windows-client host list`)");
        }
        return host;
    }

    public void Save()
    {
        System.IO.Directory.CreateDirectory(Directory);
        File.WriteAllText(
            FilePath,
            System.Text.Json.JsonSerializer.Serialize(Config, JsonDefaults.Files) + Environment.NewLine);
    }
}
