using System.Text.Json;
using System.Text.Json.Serialization;
using QUAVIRA.Runner.Menus;

namespace QUAVIRA.Recording;

/// <summary>
/// The game's settings as a JSON document, written out and read back.
/// </summary>
public static class GameSettingsJson
{
    /// <summary>The settings, written out.</summary>
    public static string ToJson(GameSettings settings) =>
        JsonSerializer.Serialize(settings, Options);

    /// <summary>
    /// Reads settings written by <see cref="ToJson"/>, validated, reporting the
    /// problems found. A null document comes back as the default settings.
    /// </summary>
    public static GameSettings FromJson(string text, out IReadOnlyList<string> problems) =>
        (JsonSerializer.Deserialize<GameSettings>(text, Options) ?? new GameSettings())
           .Validated(out problems);

    /// <summary>
    /// The settings with the folders cut away, for streaming: which folder the game
    /// looks in belongs to the machine, not to the game.
    /// </summary>
    public static GameSettings WithoutPaths(GameSettings settings) =>
        settings with { Paths = new PathSettings() };

    /// <summary>The document's options: JSON, each name in camel case.</summary>
    public static JsonSerializerOptions Options { get; } = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        // The document may be annotated, and hand-edited documents often carry
        // trailing commas; both are taken.
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
    };
}
