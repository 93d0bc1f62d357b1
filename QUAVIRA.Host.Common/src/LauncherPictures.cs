using System.IO.Compression;
using QUAVIRA.Launcher;
using QUAVIRA.Runner.Menus;

namespace QUAVIRA.Host.Common;

/// <summary>Draws each launcher configuration page as a PNG, through the same
/// drawing code the live launcher uses.</summary>
internal static class LauncherPictures
{
    public const int Width = 1280;
    public const int Height = 720;

    public static IReadOnlyList<string> Draw(string folder, GameSettings settings, string settingsPath, GameFolderProbes probes,
        int width = Width, int height = Height)
    {
        // GameNotFound only when the configured game folder is not a game folder and no game folder
        // is found beside the program; any other case draws the StartFailed variant.
        var reason = GameFolders.GameFolderIn(settings.Paths.GameFolder, probes) == null
            && GameFolders.Found(AppContext.BaseDirectory, probes).Count == 0
            ? LauncherReason.GameNotFound : LauncherReason.StartFailed;
        var context = new LauncherContext(settings, new Dictionary<string, string>(), "0.9.0", reason, null, named => GameFolders.GameFolderIn(named, probes),
            () => GameFolders.Found(AppContext.BaseDirectory, probes), settingsPath, SettingsFile.DefaultSaveFolder(settingsPath),
            game => LauncherHost.WritableOriginalSaves(game), null, () => GameFolders.GogListedGone(probes));
        return Draw(folder, context, width, height);
    }

    /// <summary>Draws each page of the launcher menu for the given context into the
    /// folder and returns the paths of the written pictures.</summary>
    public static IReadOnlyList<string> Draw(string folder, LauncherContext context, int width = Width, int height = Height)
    {
        Directory.CreateDirectory(folder);
        var list = new List<string>();
        for (var page = 0; page < LauncherPicture.Pages.Count; page++)
        {
            // Page n is reached by replaying n Tab key presses from the start, so page 0 gets no
            // input at all.
            var draws = LauncherPicture.Draw(context, width, height, [.. Enumerable.Repeat<LauncherInput>(new KeyPressed(LauncherKey.Tab), page)]);
            // Each entry of draws is a packed 0xRRGGBB value split into four bytes, e.g. 0x336699
            // gives 0x33, 0x66, 0x99, 255; alpha is always 255, so the PNG is opaque.
            var rgba = new byte[width * height * 4];
            for (var i = 0; i < draws.Length; i++)
            {
                rgba[i * 4] = (byte)(draws[i] >> 16);
                rgba[i * 4 + 1] = (byte)(draws[i] >> 8);
                rgba[i * 4 + 2] = (byte)draws[i];
                rgba[i * 4 + 3] = 255;
            }

            // The page name is lowered with the invariant culture, so file names do not change
            // with the machine's locale.
            var path = Path.Combine(folder, "launcher-" + LauncherPicture.Pages[page].ToLowerInvariant() + ".png");
            File.WriteAllBytes(path, PngWriter.Encode(width, height, rgba));
            list.Add(path);
        }

        return list;
    }
}
