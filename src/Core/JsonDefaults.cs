using System.Text.Json;
using System.Text.Json.Serialization;

namespace WindowsClient.Console.Core;

/// <summary>
/// Options JSON communes : propriétés en camelCase, énumérations en texte, lecture insensible à la
/// casse, clés de dictionnaire (alias d'hôtes) telles quelles, valeurs null conservées.
/// </summary>
public static class JsonDefaults
{
    /// <summary>Documents stdout et lignes JSONL des journaux : une ligne.</summary>
    public static readonly JsonSerializerOptions Output = Create(indented: false);

    /// <summary>Fichiers de configuration (config.json, policies.json, credentials.json, index) : indentés.</summary>
    public static readonly JsonSerializerOptions Files = Create(indented: true);

    private static JsonSerializerOptions Create(bool indented) => new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = indented,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };
}
