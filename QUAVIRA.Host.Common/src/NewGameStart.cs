using System.Security.Cryptography;
using System.Text.Json;

namespace QUAVIRA.Host.Common;

/// <summary>
/// Where -- and whether -- the launcher's new-game shortcut finds its battery-complete
/// SAVE.100. The shortcut has to point at a real file, so it looks where a bundle keeps
/// fixtures and where a checkout keeps scratch. The game loads through the very road an F-key
/// one would, so any save that looks the same will do: the battery has just one in it.
/// </summary>
internal static class NewGameStart
{
    /// <summary>The fixture's entry in a manifest, and the manifests this road knows: the one a
    /// bundle carries and the one a checkout keeps, in the folders those trees use.</summary>
    static readonly IReadOnlyList<string> ManifestPlaces = new[]
    {
        Path.Combine("scratch", "fixtures", "manifest.json"),
        Path.Combine("fixtures", "manifest.json"),
    };
    const string Fixture = "save100-game00";
    /// <summary>The save to point at, or null when the whole battery is absent -- a named
    /// save stands (a missing shortcut is truer than one that leads nowhere); otherwise the
    /// search goes: WW_ROOT when it's set; the game's folder; the host's own folder; and from
    /// each upwards, the manifests, whose save is cross-checked against the recorded hash.</summary>
    public static string Find(string named, string gameFolder)
    {
        // A named save stands or fails on its own; the search below only runs when no name is
        // given.
        if (named.Length > 0)
            return File.Exists(named) ? named : null;
        // The order here is the search order, and an unset or empty root is dropped rather than
        // searched.
        var starts = new[] { Environment.GetEnvironmentVariable("WW_ROOT"), gameFolder, AppContext.BaseDirectory }
            .Where(r => !string.IsNullOrEmpty(r));
        // Each root is walked up to the drive root, and at each level the scratch manifest is
        // tried before the fixtures one; the first verified save wins.
        foreach (var tree in starts)
            for (var dir = new DirectoryInfo(Path.GetFullPath(tree)); dir != null; dir = dir.Parent)
                foreach (var family in ManifestPlaces)
                {
                    var found = FromManifest(Path.Combine(dir.FullName, family));
                    if (found != null)
                        return found;
                }
        return null;
    }
    /// <summary>The save the battery manifest describes, when the file is there and its
    /// bytes are the describing rather than a stale reproduction's.</summary>
    static string FromManifest(string manifest)
    {
        if (!File.Exists(manifest))
            return null;
        using var document = JsonDocument.Parse(File.ReadAllText(manifest));
        if (!document.RootElement.TryGetProperty(Fixture, out var entry) ||
            entry.GetProperty("file").GetString() is not { } file)
            return null;
        // The manifest's file name is taken relative to the manifest's own folder.
        var path = Path.Combine(Path.GetDirectoryName(manifest), file);
        // The recorded hash may be in either case. A file whose bytes differ is passed over, and
        // the search goes on.
        return File.Exists(path)
            && string.Equals(Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(path))),
                entry.GetProperty("sha256").GetString(), StringComparison.OrdinalIgnoreCase)
            ? path : null;
    }
}
