namespace WindowsClient.Console.Core;

/// <summary>Résolution du répertoire de configuration (spec §16.8).</summary>
public static class ConfigDirectory
{
    public const string EnvironmentVariable = "WINDOWSCLIENT_HOME";
    public const string DirectoryName = ".windows-client";

    /// <summary>Nom de l'outil, sous-dossier des journaux.</summary>
    public const string ToolName = "windows-client";

    /// <summary>
    /// Dossier caché des journaux, relatif au répertoire de travail.
    /// </summary>
    public const string LogDirectoryName = ".log";

    /// <summary>
    /// Racine des journaux du processus courant : <c>CWD/.log/&lt;ToolName&gt;</c>.
    /// Recalculée à chaque appel (aucune mise en cache) : suit le répertoire
    /// de travail courant ; c'est du joignage de chaîne, sans I/O.
    /// </summary>
    public static string LogRoot => Path.Combine(Environment.CurrentDirectory, LogDirectoryName, ToolName);

    /// <summary>
    /// Mémorise le mode de résolution de <see cref="Current"/> pour le repli
    /// de lecture : <see cref="ResolveReadFile"/> ne replie sur le
    /// répertoire de l'exécutable que pour la valeur PAR DÉFAUT (local), pas
    /// pour un --config-dir ou un WINDOWSCLIENT_HOME explicites.
    /// </summary>
    private static bool _resolvedFromDefault;

    /// <summary>
    /// Ordre de priorité : valeur explicite (--config-dir / paramètre), puis
    /// variable d'environnement, puis <c>.windows-client</c> dans le répertoire
    /// de travail (répertoire d'exécution du CLI) — local au projet, E-08.
    /// </summary>
    /// <param name="overrideDirectory">Valeur du flag --config-dir, ou null.</param>
    /// <returns>Chemin complet du répertoire de configuration.</returns>
    public static string Resolve(string? overrideDirectory)
    {
        _resolvedFromDefault = false;
        if (!string.IsNullOrWhiteSpace(overrideDirectory))
        {
            string path = Path.GetFullPath(overrideDirectory);
            Current = path;
            return path;
        }

        string? fromEnvironment = Environment.GetEnvironmentVariable(EnvironmentVariable);
        if (!string.IsNullOrWhiteSpace(fromEnvironment))
        {
            string path = Path.GetFullPath(fromEnvironment);
            Current = path;
            return path;
        }

        _resolvedFromDefault = true;
        string defaultPath = Path.Combine(Environment.CurrentDirectory, DirectoryName);
        Current = defaultPath;
        return defaultPath;
    }

    /// <summary>
    /// Répertoire de configuration en cours d'utilisation (mis à jour par
    /// <see cref="Resolve"/>).
    /// </summary>
    public static string Current { get; private set; } = Path.Combine(Environment.CurrentDirectory, DirectoryName);

    /// <summary>
    /// Résout un fichier de configuration LISIBLE (CDC §1.1.3) : le
    /// fichier du répertoire effectif s'il existe, sinon — UNIQUEMENT si rien
    /// n'a été fourni explicitement (--config-dir ou WINDOWSCLIENT_HOME, soit
    /// le mode par défaut, local CWD) — celui du répertoire de l'exécutable.
    /// Un répertoire explicite déclaré absent donne donc ABSENT strict, pas un
    /// repli silencieux. Le répertoire effectif reste toujours la cible
    /// d'écriture : seul ce chemin de LECTURE replie.
    /// </summary>
    /// <param name="configDirectory">Répertoire de configuration effectif.</param>
    /// <param name="fileName">Nom du fichier à lire.</param>
    public static string ResolveReadFile(string configDirectory, string fileName)
    {
        string inDirectory = Path.Combine(configDirectory, fileName);
        if (File.Exists(inDirectory) || !_resolvedFromDefault)
        {
            return inDirectory;    // le repli d'exécutable ne concerne que la valeur par DÉFAUT
        }
        // assembly.location est VIDE pour un AppHost : le binaire
        // livré est l'AppHost, il faut le chemin effectif du processus.
        string? binDirectory = Path.GetDirectoryName(Environment.ProcessPath);
        if (binDirectory is null)
        {
            return inDirectory;    // pas de répertoire de l'exécutable déterminable
        }
        string inBin = Path.Combine(binDirectory, fileName);
        return File.Exists(inBin) ? inBin : inDirectory;   // inexistant des deux : erreur côté appelant
    }

    /// <summary>
    /// Développe un <c>~</c> initial (<c>~</c>, <c>~/…</c> ou <c>~\…</c>) en
    /// répertoire utilisateur (<c>~/.ssh/id_ed25519</c>) ; tout autre chemin
    /// traverse intact.
    /// </summary>
    public static string ExpandHome(string path)
    {
        if (path == "~")
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        }
        if (path.StartsWith("~/", StringComparison.Ordinal) || path.StartsWith("~\\", StringComparison.Ordinal))
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), path[2..]);
        }
        return path;
    }
}
