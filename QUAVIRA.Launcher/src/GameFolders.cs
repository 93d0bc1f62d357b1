using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace QUAVIRA.Launcher;

public static partial class GameFolders
{
    public const string GogId = "1266995554";
    public const string FolderName = "Wizards and Warriors";
    public const string OriginalSavesName = "save";

    public static IReadOnlyList<string> RequiredFiles { get; } = [
        "deep6.exe", "D6ARCHIV.DAT", "D6ITEM.DAT", "D6MONS.DAT",
        "D6NPC.DAT", "D6STRING.DAT", "D6TREAS.DAT", "D6WORLD.DAT"];

    /// <summary>The game's required files that a folder lacks.</summary>
    public static IReadOnlyList<string> Missing(string folder, GameFolderProbes probes) =>
        [.. RequiredFiles.Where(f => !probes.FileExists(Path.Combine(folder, f)))];

    /// <summary>
    /// A folder counts only when every one of the required files exists in it.
    /// </summary>
    public static bool IsGameFolder(string folder, GameFolderProbes probes) =>
        Missing(folder, probes).Count == 0;

    /// <summary>The pasted answer can be the game's folder itself, or another folder that holds it.</summary>
    public static string? GameFolderIn(string folder, GameFolderProbes probes)
    {
        // Blank input yields null before any file is probed.
        if (string.IsNullOrWhiteSpace(folder)) { return null; }
        if (IsGameFolder(folder, probes))
        {
            return folder;
        }
        var inside = Path.Combine(folder, FolderName);
        // Only one level down is tried, and only a folder named exactly FolderName.
        return IsGameFolder(inside, probes) ? inside : null;
    }

    /// <summary>
    /// Whether a folder is the game's folder or lies inside it (a sibling that only shares its
    /// path's start does not count).
    /// </summary>
    public static bool IsInside(string folder, string gameFolder)
    {
        // Both paths are made full and lose trailing separators, so "C:\Game\" and "C:\Game"
        // compare equal. Case is ignored on every platform.
        var root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var game = Path.GetFullPath(gameFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // The game's path must be followed by a separator, so "C:\Game2" is not inside "C:\Game"
        // even though it starts with it.
        return root.Equals(game, StringComparison.OrdinalIgnoreCase)
            || root.StartsWith(game + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
            || root.StartsWith(game + Path.AltDirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    public static string OriginalSaves(string gameFolder) => Path.Combine(gameFolder, OriginalSavesName);

    /// <summary>Inside the game's folder, only its original saves' folder is accepted.</summary>
    public static bool IsRefused(string folder, string gameFolder) =>
        IsInside(folder, gameFolder) && !SameFolder(folder, OriginalSaves(gameFolder));

    /// <summary>Compare the same folder written differently.</summary>
    private static bool SameFolder(string a, string b) =>
        Path.GetFullPath(a) .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            .Equals(Path.GetFullPath(b).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                StringComparison.OrdinalIgnoreCase);

    /// <summary>A folder GOG's registration lists that no longer holds the game, if any.</summary>
    public static string? GogListedGone(GameFolderProbes probes) =>
        GogRegistrations(probes).FirstOrDefault(folder =>
            !string.IsNullOrWhiteSpace(folder) && SafeGameFolderIn(folder, probes) is null);

    /// <summary>Where GOG's listings point (the 32- and 64-bit places).</summary>
    private static IEnumerable<string> GogRegistrations(GameFolderProbes probes) =>
        new[]
        {
            "SOFTWARE\\WOW6432Node\\GOG.com\\Games\\" + GogId,
            "SOFTWARE\\GOG.com\\Games\\" + GogId
        }.Select(key => probes.RegistryValue(key, "path")).OfType<string>();

    /// <summary>Every place the game was found (its path, not the folder around it), once per folder.</summary>
    public static IReadOnlyList<(string Folder, string Where)> Found(string programFolder, GameFolderProbes probes) =>
    [
        .. Candidates(programFolder, probes)
            .Select(c => (Folder: SafeGameFolderIn(c.Folder, probes), c.Where))
            .Where(c => c.Folder is not null)
            .Select(c => (Folder: c.Folder!, c.Where))
            .DistinctBy(c => Path.GetFullPath(c.Folder)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), StringComparer.OrdinalIgnoreCase)
    ];

    /// <summary>A folder that can't be looked at counts as not holding the game.</summary>
    private static string? SafeGameFolderIn(string folder, GameFolderProbes probes)
    {
        // Only I/O, access and bad-path errors become "not the game". This lets a malformed
        // registry or config path be skipped, while any other exception still propagates.
        try { return GameFolderIn(folder, probes); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { return null; }
    }

    /// <summary>The folders to look at, each with where it comes from.</summary>
    public static IEnumerable<(string Folder, string Where)> Candidates(string programFolder, GameFolderProbes probes)
    {
        // The order here is the search order. Found keeps only the first candidate for a folder,
        // so its "Where" label comes from the earliest place that led to it.
        yield return (programFolder, "the program's folder");
        // Without trimming, "C:\Tools\WW\" would give "C:\Tools\WW" as its parent instead of
        // "C:\Tools". At a root there is no parent, so nothing is yielded.
        var above = Directory.GetParent(Path.TrimEndingDirectorySeparator(programFolder));
        if (above is not null) { yield return (above.FullName, "the folder above the program"); }
        // The Windows places below are looked at only when no Linux places are given.
        if (probes.Linux is { } linux)
        {
            foreach (var candidate in LinuxCandidates(linux, probes.ReadText)) { yield return candidate; }
        }
        else
        {
            foreach (var folder in GogRegistrations(probes))
            {
                yield return (folder, "GOG's registration");
            }
            foreach (var folder in SteamLibraryFolders(probes))
            {
                yield return (Path.Combine(folder, "steamapps", "common", FolderName), "Steam's library");
            }
            yield return ("C:\\GOG Games\\Wizards and Warriors", "GOG's default folder");
            yield return ("C:\\Program Files (x86)\\GOG Galaxy\\Games\\Wizards and Warriors", "GOG's default folder");
            yield return ("C:\\Program Files (x86)\\Steam\\steamapps\\common\\Wizards and Warriors", "Steam's default folder");
            // A drive "D:\" gives D:\Wizards and Warriors, D:\Games\Wizards and Warriors and
            // D:\GOG Games\Wizards and Warriors.
            foreach (var drive in probes.FixedDrives)
            {
                yield return (Path.Combine(drive, FolderName), "a usual folder");
                yield return (Path.Combine(drive, "Games", FolderName), "a usual folder");
                yield return (Path.Combine(drive, "GOG Games", FolderName), "a usual folder");
            }
        }
    }

    /// <summary>Where Steam keeps its games: its own folder and any further library recorded in it.</summary>
    private static IEnumerable<string> SteamLibraryFolders(GameFolderProbes probes)
    {
        // InstallPath is read only when SteamPath is absent.
        var steam = probes.RegistryValue("Software\\Valve\\Steam", "SteamPath")
            ?? probes.RegistryValue("SOFTWARE\\WOW6432Node\\Valve\\Steam", "InstallPath");
        if (steam is null) { return []; }
        List<string> found = [steam];
        var vdf = probes.ReadText(Path.Combine(steam, "steamapps", "libraryfolders.vdf"));
        // Steam's own folder is always listed first. Further libraries are added only when
        // libraryfolders.vdf can be read.
        if (vdf is not null) { found.AddRange(SteamLibraries(vdf)); }
        // Case is ignored, so a library recorded again with different casing is yielded once.
        return found.Distinct(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>"path" entries of a libraryfolders.vdf (a Steam library folder), each in its Windows form.</summary>
    public static IEnumerable<string> SteamLibraries(string vdf) =>
        from match in SteamPath().Matches(vdf) select match.Groups[1].Value.Replace("\\\\", "\\");

    /// <summary>
    /// This captures the text between the quotes after "path". The file doubles backslashes, so the
    /// line "path"  "D:\\SteamLibrary" becomes D:\SteamLibrary.
    /// </summary>
    [GeneratedRegex("\"path\"\\s+\"([^\"]+)\"")]
    private static partial Regex SteamPath();

    /// <summary>
    /// Where on Linux the game might be found: the install Heroic keeps for it, folders it and
    /// Lutris customarily use, the game's folder in every Wine prefix (each one's drive C, Steam's
    /// Proton prefixes included) and usual folders at home and on mounted volumes.
    /// </summary>
    public static IEnumerable<(string Folder, string Where)> LinuxCandidates(
        LinuxPlaces places, Func<string, string?> readText)
    {
        var home = places.Home;
        // An unset or blank XDG variable falls back to the usual folder under home.
        var data = Given(places.Environment("XDG_DATA_HOME")) ?? Path.Combine(home, ".local", "share");
        var config = Given(places.Environment("XDG_CONFIG_HOME")) ?? Path.Combine(home, ".config");
        var flatpak = Path.Combine(home, ".var", "app");
        // Two levels under each mount root are kept, such as "/media/x" and "/media/x/y". Both can
        // hold the game or a Steam library.
        List<string> volumes =
        [.. places.MountRoots.SelectMany(mount => places.SubFolders(mount).SelectMany(
            volume => places.SubFolders(volume).Prepend(volume))).Distinct()];
        foreach (var store in new[]
        {
            Path.Combine(config, "heroic", "gog_store", "installed.json"),
            Path.Combine(flatpak, "com.heroicgameslauncher.hgl", "config", "heroic", "gog_store", "installed.json")
        })
        {
            // Both the native and the Flatpak Heroic files are read. The same install may come up
            // twice, and Found drops the repeat.
            if (readText(store) is { } json && HeroicInstallPath(json, GogId) is { } path)
            {
                yield return (path, "Heroic's installed games");
            }
        }
        foreach (var folder in new[]
        {
            Path.Combine(home, "Games", "Heroic", FolderName),
            Path.Combine(home, "GOG Games", FolderName),
            Path.Combine(home, "Games", FolderName),
            Path.Combine(home, "Games", "GOG", FolderName)
        })
        {
            yield return (folder, "a GOG / Heroic / Lutris folder");
        }
        List<string> prefixes = [];
        // An explicitly set WINEPREFIX is searched before the default ~/.wine.
        if (Given(places.Environment("WINEPREFIX")) is { } winePrefix) { prefixes.Add(winePrefix); }
        prefixes.Add(Path.Combine(home, ".wine"));
        foreach (var store in new[]
        {
            Path.Combine(home, "Games"),
            Path.Combine(home, "Games", "Heroic", "Prefixes"),
            Path.Combine(home, "Games", "Heroic", "Prefixes", "default"),
            Path.Combine(data, "lutris", "runners", "wine", "prefixes"),
            Path.Combine(data, "bottles", "bottles"),
            Path.Combine(flatpak, "com.usebottles.bottles", "data", "bottles", "bottles")
        })
        {
            // Every subfolder of these places is taken as a prefix. One without the game's files
            // under drive_c simply fails the check later.
            prefixes.AddRange(places.SubFolders(store));
        }
        // Each Steam root and each volume may hold compatdata/<app id>/pfx, which is a Proton
        // prefix.
        foreach (var steamProton in SteamRootsOnLinux(home, data, flatpak)
            .Concat(volumes)
            .SelectMany(steam => places.SubFolders(Path.Combine(steam, "steamapps", "compatdata"))
                .Select(p => Path.Combine(p, "pfx"))))
        {
            prefixes.Add(steamProton);
        }
        // Duplicates are dropped with case kept, since Linux paths differ by case.
        foreach (var prefix in prefixes.Distinct(StringComparer.Ordinal))
        {
            var driveC = Path.Combine(prefix, "drive_c");
            foreach (var installed in WineInstallFolders)
            {
                yield return (Path.Combine(driveC, installed.Replace('/', Path.DirectorySeparatorChar)),
                    "a Wine prefix (" + prefix + ")");
            }
        }
        foreach (var folder in new[] { Path.Combine(home, FolderName), Path.Combine(home, "games", FolderName),
            "/opt/Wizards and Warriors" })
        {
            yield return (folder, "a usual folder");
        }
        foreach (var volume in volumes)
        {
            foreach (var folder in new[] { FolderName, "Games/Wizards and Warriors", "GOG Games/Wizards and Warriors" })
            {
                yield return (Path.Combine(volume, folder.Replace('/', Path.DirectorySeparatorChar)), "a usual folder");
            }
        }
    }

    /// <summary>The folder Heroic installed an app in (by its app name), if any is recorded.</summary>
    public static string? HeroicInstallPath(string json, string gogId)
    {
        // Malformed JSON yields null, the same as having no entry.
        try
        {
            using var doc = JsonDocument.Parse(json);
            // The file may be an object holding an "installed" array or a bare array. An object
            // without "installed" yields null.
            var root = doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty("installed", out var list)
                ? list : doc.RootElement;
            if (root.ValueKind != JsonValueKind.Array) { return null; }
            foreach (var entry in root.EnumerateArray())
            {
                // The first entry whose appName equals the id exactly and whose install_path is a
                // non-empty string wins. Entries of any other shape are skipped.
                if (entry.ValueKind == JsonValueKind.Object
                    && entry.TryGetProperty("appName", out var app) && app.ValueKind == JsonValueKind.String
                        && app.GetString() == gogId
                    && entry.TryGetProperty("install_path", out var path) && path.ValueKind == JsonValueKind.String
                    && path.GetString() is { Length: > 0 } installed)
                {
                    return installed;
                }
            }
        }
        catch (JsonException) { }
        return null;
    }

    /// <summary>
    /// Where Steam might keep its own folder on Linux: the usual places, Flatpak's and Snap's.
    /// </summary>
    private static IEnumerable<string> SteamRootsOnLinux(string home, string data, string flatpak) =>
    [
        Path.Combine(home, ".steam", "steam"),
        Path.Combine(home, ".steam", "root"),
        Path.Combine(data, "Steam"),
        Path.Combine(flatpak, "com.valvesoftware.Steam", ".local", "share", "Steam"),
        Path.Combine(flatpak, "com.valvesoftware.Steam", "data", "Steam"),
        Path.Combine(home, "snap", "steam", "common", ".local", "share", "Steam")
    ];

    private static string? Given(string? value) => string.IsNullOrWhiteSpace(value) ? null : value;

    /// <summary>Where the game may lie inside a Wine prefix's drive C.</summary>
    private static IReadOnlyList<string> WineInstallFolders { get; } =
    [
        "GOG Games/Wizards and Warriors",
        "Program Files (x86)/GOG Galaxy/Games/Wizards and Warriors",
        "Program Files/GOG Galaxy/Games/Wizards and Warriors",
        "Games/Wizards and Warriors",
        "Wizards and Warriors"
    ];
}

/// <summary>The outside of the launcher, for the game's folder's sake (replaceable when checked).</summary>
public sealed record GameFolderProbes(
    Func<string, bool> FileExists,
    Func<string, string, string?> RegistryValue,
    Func<string, string?> ReadText,
    IReadOnlyList<string> FixedDrives,
    LinuxPlaces? Linux = null);
