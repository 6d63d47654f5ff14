using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace WindowsClient.Console.Core;

/// <summary>
/// Gestion des sessions de travail (§19bis) : index <c>logs/sessions/index.json</c> (anti-doublon),
/// créateurs <c>open</c>/<c>complete</c> au premier usage, état actif/zombie/fermée, journal JSON Lines
/// par session (<see cref="SessionLogger"/>).
/// </summary>
public sealed partial class SessionStore
{
    /// <summary>Sous-dossier de journaux des sessions (§19bis.9), dans le dossier logs.</summary>
    public const string DirectoryName = "sessions";

    /// <summary>Fichier d'index (§19bis.4), dans le dossier des sessions.</summary>
    public const string IndexFileName = "index.json";

    /// <summary>Variable d'environnement désactivant tout enregistrement (§19bis.9) ; même effet que <c>--no-sessions</c>.</summary>
    public const string DisableEnvironmentVariable = "WINDOWSCLIENT_NO_SESSIONS";

    private const string GeneratedIdAlphabet = "abcdefghijklmnopqrstuvwxyz0123456789";

    /// <summary>
    /// Index file shape on disk: a single "Sessions" array; sessions absent from the file
    /// deserialize to an empty list.
    /// </summary>
    private sealed class IndexFile
    {
        public List<SessionInfo> Sessions { get; set; } = [];
    }

    /// <summary>
    /// Neutralise tout enregistrement pour la suite de l'invocation (§19bis.9) : ni création d'index,
    /// ni journal de session. À armer avant le premier usage des fichiers de sessions.
    /// </summary>
    public static bool Disabled { get; set; }

    /// <summary>True si <see cref="DisableEnvironmentVariable"/> est armée (§19bis.9).</summary>
    public static bool DisabledByEnvironment()
    {
        var value = Environment.GetEnvironmentVariable(DisableEnvironmentVariable);
        // Only "1" or "true" (any case) disable recording; "0", "yes" or an empty value leave it
        // enabled.
        return value == "1" || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Explicit identifiers are limited to 1 to 64 characters of letters, digits, underscore and
    /// hyphen; they end up in journal file names.
    /// </summary>
    [GeneratedRegex("^[a-zA-Z0-9_-]{1,64}$")]
    private static partial Regex ValidIdRegex();

    private SessionStore(List<SessionInfo> sessions)
    {
        Sessions = sessions;
    }

    /// <summary>Sessions de l'index, dans leur ordre de création.</summary>
    public List<SessionInfo> Sessions { get; }

    /// <summary>Dossier des sessions (<c>&lt;dossier logs&gt;/sessions/</c>).</summary>
    public static string SessionsDirectory => Path.Combine(ConfigDirectory.LogRoot, DirectoryName);

    /// <summary>Index des sessions (<c>&lt;dossier logs&gt;/sessions/index.json</c>).</summary>
    public static string IndexFilePath => Path.Combine(SessionsDirectory, IndexFileName);

    /// <summary>Charge l'index. Le fichier est créé au premier usage ; sans fichier, magasin vide.</summary>
    public static SessionStore Load()
    {
        // Désactivée (§19bis.9), la session provisoire ne touche rien ; sans index, magasin vide.
        if (Disabled || !File.Exists(IndexFilePath))
        {
            // The in-memory store still works when disabled, but Save never writes it back.
            return new SessionStore([]);
        }

        try
        {
            var json = File.ReadAllText(IndexFilePath);
            var file = JsonSerializer.Deserialize<IndexFile>(json, JsonDefaults.Files);
            // A file containing JSON null, or no Sessions array, loads as an empty store rather
            // than an error.
            return new SessionStore(file?.Sessions ?? []);
        }
        catch (JsonException e)
        {
            // Only malformed JSON maps to exit code 250; I/O errors while reading propagate
            // unchanged.
            throw new CliException(ExitCodes.ConfigError,
                $"index de sessions invalide ({IndexFilePath}) : {e.Message}");
        }
    }

    /// <summary>Session d'identifiant donné, ou <c>null</c>.</summary>
    public SessionInfo? Find(string id) => Sessions.FirstOrDefault(s => s.Id == id);

    /// <summary>Session active la plus récemment utilisée, ou <c>null</c>.</summary>
    public SessionInfo? FindActive(int inactivityMinutes)
    {
        var now = DateTime.UtcNow;
        // Ties on LastActivityAt keep index order, so the earlier-created session wins.
        return Sessions
            .Where(s => s.State(inactivityMinutes, now) == SessionStateEnum.Active)
            .OrderByDescending(s => s.LastActivityAt)
            .FirstOrDefault();
    }

    /// <summary>
    /// Résout la session d'une commande de travail, sans <c>open</c>/<c>complete</c> préalable (§19bis.5.2) :
    /// sans <paramref name="explicitId"/>, la session active la plus récente, ou sa création automatique ;
    /// avec <paramref name="explicitId"/>, cet identifiant, créé s'il n'existe pas.
    /// </summary>
    public SessionInfo Resolve(string? explicitId, int inactivityMinutes)
    {
        // An explicit identifier bypasses the active-session lookup, even when another session is
        // active.
        if (explicitId is not null)
        {
            return ResolveExplicit(explicitId);
        }

        var active = FindActive(inactivityMinutes);
        if (active is not null)
        {
            Touch(active);
            return active;
        }

        return Create(null, false);
    }

    /// <summary>
    /// Résout une session explicite : retrouvée (active ou zombie, réactivée par son <c>LastActivityAt</c>),
    /// ou créée si absente ; une session fermée est refusée (§19bis.6.3).
    /// </summary>
    public SessionInfo ResolveExplicit(string id)
    {
        var existing = Find(id);
        if (existing is null)
        {
            return Create(id, false);
        }

        // A closed session stays closed: reopening it under the same identifier is always refused.
        if (existing.EndedAt is not null)
        {
            throw new CliException(ExitCodes.ClientError,
                $"la session {id} est terminée et ne peut pas être réutilisée — choisir un autre identifiant.");
        }

        Touch(existing);
        return existing;
    }

    /// <summary>Crée une session, active, avec journal (§19bis.3.2). Doublon d'identifiant : erreur explicite.</summary>
    public SessionInfo Create(string? id, bool explicitStart)
    {
        if (id is not null)
        {
            if (!ValidIdRegex().IsMatch(id))
            {
                throw new CliException(ExitCodes.ClientError,
                    $"identifiant de session invalide : {id} (1 à 64 caractères parmi [a-zA-Z0-9_-]).");
            }

            // Only an explicit start rejects a duplicate; implicit callers reach Create only after
            // Find returned null.
            if (explicitStart && Find(id) is not null)
            {
                throw new CliException(ExitCodes.ClientError, $"la session {id} existe déjà.");
            }
        }
        else
        {
            // Generated identifiers skip the regex check; the date, hyphens and alphanumeric
            // suffix already satisfy it.
            id = GenerateId();
        }

        var now = DateTime.UtcNow;
        var session = new SessionInfo
        {
            Id = id,
            StartedAt = now,
            LastActivityAt = now,
            JournalFile = $"{now.ToLocalTime():yyyyMMddHHmmss}-{id}.jsonl",
        };
        // The session is added before Save, so the written index already contains it when the
        // journal's start line is written.
        Sessions.Add(session);
        Save();
        SessionLogger.LogStarted(session, explicitStart);
        // The implicit-creation notice is suppressed when disabled, since nothing is recorded.
        if (!explicitStart && !Disabled)
        {
            // Création implicite : une seule ligne par création (§18.5).
            Terminal.Diagnostic($"nouvelle session créée : {session.Id}");
        }

        return session;
    }

    /// <summary>Rafraîchit l'horodatage d'activité (§19bis.6.1 : chaque commande de travail accrochée compte).</summary>
    public void Touch(SessionInfo session)
    {
        session.LastActivityAt = DateTime.UtcNow;
        Save();
    }

    /// <summary>Fermeture (§19bis.6.2) : date de fin posée, index écrit, fermeture journalisée.</summary>
    public void End(SessionInfo session)
    {
        session.EndedAt = DateTime.UtcNow;
        // Closing counts as the last activity, so the session's LastActivityAt equals its EndedAt.
        session.LastActivityAt = session.EndedAt.Value;
        Save();
        SessionLogger.LogEnded(session);
    }

    /// <summary>Écrit l'index (<see cref="IndexFilePath"/>). Le dossier est créé au premier usage.</summary>
    public void Save()
    {
        if (Disabled)
        {
            return;
        }

        // CreateDirectory does nothing when the folder exists, so every save can call it.
        Directory.CreateDirectory(SessionsDirectory);
        var file = new IndexFile { Sessions = Sessions };
        // The whole index is rewritten on each save; the trailing newline ends the file with a
        // line break.
        File.WriteAllText(IndexFilePath,
            JsonSerializer.Serialize(file, JsonDefaults.Files) + Environment.NewLine);
    }

    /// <summary>
    /// Identifiant généré s'il n'y en a pas : chaîne alphanumérique aléatoire préfixée par l'horodatage,
    /// tirée de nouveau tant qu'elle existe déjà dans l'index.
    /// </summary>
    private string GenerateId()
    {
        string id;
        do
        {
            // Four characters over a 36-symbol alphabet give 36^4 = 1,679,616 suffixes per second
            // of timestamp.
            var suffix = string.Concat(Enumerable.Range(0, 4)
                .Select(_ => GeneratedIdAlphabet[Random.Shared.Next(GeneratedIdAlphabet.Length)]));
            // The loop retries while the identifier already exists in this in-memory index; it
            // does not see other processes.
            id = $"{DateTime.UtcNow:yyyyMMdd-HHmmss}-{suffix}";
        }
        while (Find(id) is not null);

        return id;
    }
}
