using System.Text.Json;

using QUAVIRA.Launcher;

namespace QUAVIRA.Host.Common.Ui;

/// <summary>Which face a font is shown in, the size a text in it reads at, and the room it
/// is given.</summary>
internal sealed record FontRole(TextFace Face, float Size, float Room);

/// <summary>
/// The face and size each font's texts read at.
/// </summary>
/// <remarks>
/// <c>hd-fonts.json</c> names the roles, each with its face's file, size and room, and maps
/// every font to one of those roles.
/// </remarks>
internal sealed class FontSet
{
    private readonly IReadOnlyDictionary<string, FontRole> _byFont;
    private FontSet(string name, IReadOnlyDictionary<string, FontRole> byFont, IReadOnlyList<TextFace> faces)
    {
        Name = name;
        _byFont = byFont;
        Faces = faces;
    }

    /// <summary>The set's name, or empty where its description gives none.</summary>
    public string Name { get; }

    /// <summary>The faces the roles are drawn in.</summary>
    public IReadOnlyList<TextFace> Faces { get; }

    /// <summary>The role of the font <paramref name="fontKey"/> names, or null where the set
    /// maps no such font.</summary>
    public FontRole Of(string fontKey) => _byFont.GetValueOrDefault(fontKey);

    /// <summary>The font set that the applications will ship with.</summary>
    public static FontSet Default => Shipped.Value;

    /// <summary>
    /// The shipped set is parsed once, on first use, even when several threads ask for it together.
    /// </summary>
    private static readonly Lazy<FontSet> Shipped = new(() =>
    {
        using var json = typeof(FontSet).Assembly.GetManifestResourceStream("fonts/hd-fonts.json")
            ?? throw new InvalidOperationException("the HD font set is not embedded");
        using var reader = new StreamReader(json);
        return Parse(reader.ReadToEnd(), LauncherFont);
    });

    private static byte[] LauncherFont(string file)
    {
        // Face files are looked up in the launcher's assembly under its namespace prefix.
        using var stream = typeof(SettingNames).Assembly.GetManifestResourceStream("QUAVIRA.Launcher." + file)
            ?? throw new FileNotFoundException("the font " + file + " is not embedded");
        using var bytes = new MemoryStream();
        stream.CopyTo(bytes);
        return bytes.ToArray();
    }

    /// <summary>The font set <paramref name="json"/> describes, its faces' files read by
    /// <paramref name="file"/>.</summary>
    public static FontSet Parse(string json, Func<string, byte[]> file)
    {
        using var roots = JsonDocument.Parse(json);
        var root = roots.RootElement;
        // The features and the small-caps setting every face is built with.
        var features = root.TryGetProperty("features", out var names)
            ? names.EnumerateArray().Select(e => e.GetString()).ToList() : [];
        // A missing or null small-caps setting becomes empty.
        var smallCaps = root.TryGetProperty("smallCaps", out var small) ? small.GetString() ?? "" : "";
        // A face once per file, shared among the roles that draw in it.
        var faces = new Dictionary<string, TextFace>(StringComparer.OrdinalIgnoreCase);
        var roles = new Dictionary<string, FontRole>();
        foreach (var role in root.GetProperty("roles").EnumerateObject())
        {
            var spec = role.Value.GetProperty("face").GetString();
            if (!faces.TryGetValue(spec, out var face))
            {
                faces[spec] = face = new TextFace(spec, file(spec), features, smallCaps);
            }

            // A role without a size reads at 1, and one without room gets 1.125.
            roles[role.Name] = new(face, Number(role.Value, "size", 1), Number(role.Value, "room", 1.125f));
        }

        // A font naming an unknown role fails the whole set rather than being skipped, and a font
        // listed twice makes ToDictionary throw.
        var byFont = root.GetProperty("fonts").EnumerateObject()
            .ToDictionary(p => p.Name, p => roles.TryGetValue(p.Value.GetString(), out var role)
                ? role : throw new InvalidDataException($"font {p.Name}: no role {p.Value}"));
        var name = root.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "";
        return new(name, byFont, [.. faces.Values]);
    }

    private static float Number(JsonElement e, string name, float fallback) =>
        e.TryGetProperty(name, out var v) ? v.GetSingle() : fallback;
}
