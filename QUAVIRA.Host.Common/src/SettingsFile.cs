using System.Globalization;
using System.Text;
using System.Text.Json;
using QUAVIRA.Recording;
using QUAVIRA.Runner.Menus;

namespace QUAVIRA.Host.Common;

/// <summary>
/// Where the player's settings are. The program is portable: beside its own
/// files there may be a <c>settings.json</c>, and then nothing is written
/// anywhere else. Only when the folder cannot be written - a program folder in
/// a protected place - do the files go to the per user one. Either way the
/// choice is made once, at start; the file's format is the one
/// <see cref="GameSettingsJson" /> reads and writes (spec §4.1, §4.3).
/// </summary>
internal static class SettingsFile
{
    /// <summary>The one file's name, beside the program or in the per user folder (spec §4.3).</summary>
    public const string FileName = "settings.json";

    /// <summary>The per user folder's name, used when the program's folder cannot hold the file (spec §4.3).</summary>
    public const string AppDataName = "WizardsAndWarriorsEnhanced";

    static JsonSerializerOptions Json => GameSettingsJson.Options;

    /// <summary>Where the player's settings are, <c>--settings</c> or the environment winning (spec §4.3).</summary>
    /// <param name="option">Reads a named flag's value.</param>
    public static string PathOf(Func<string, string?> option) => PlaceOf(option).Path;

    /// <summary>Where the player's settings are, and what to tell the player about it once (spec §4.3).</summary>
    public static SettingsPlace PlaceOf(Func<string, string?> option) => PlaceOf(option,
        Environment.GetEnvironmentVariable("WW_SETTINGS"),
        AppContext.BaseDirectory,
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), AppDataName),
        File.Exists,
        FolderWritable);

    /// <summary>Where the settings are, the file system asked only through the given questions (spec §4.3).</summary>
    /// <param name="exists">Asks whether a file is there.</param>
    /// <param name="writable">Asks whether a folder can be written into.</param>
    /// <remarks>
    /// <para>
    /// A <c>--settings</c> or the environment's value wins, and whatever it
    /// names is the path, file or not.
    /// </para>
    /// <para>
    /// Then a file beside the program. A program folder that cannot be written
    /// into sends the settings to the per user folder, with a notice. Otherwise
    /// the file is beside the program; a per user file still there is read
    /// from once, with a notice.
    /// </para>
    /// </remarks>
    public static SettingsPlace PlaceOf(Func<string, string?> option, string? environment, string programFolder,
        string appDataFolder, Func<string, bool> exists, Func<string, bool> writable)
    {
        // An empty --settings value is not null, so it still hides the environment's value and the
        // search below runs instead.
        var chosen = option("--settings") ?? environment;
        // Whatever is named here is used without checking that the file exists, so a first write
        // there creates it.
        if (chosen is { Length: > 0 })
            return new SettingsPlace(chosen, null, null);
        var inProgram = Path.Combine(programFolder, FileName);
        var inAppData = Path.Combine(appDataFolder, FileName);
        // a file beside the program: the program folder
        if (exists(inProgram))
            return new SettingsPlace(inProgram, null, null);
        // the program folder cannot be written into: the per user folder
        if (!writable(programFolder))
            return new SettingsPlace(inAppData, null, "The program's folder cannot be written: settings and saves are in "
                + appDataFolder + ".");
        // With a writable program folder and no per user file, the path is beside the program even
        // though no file is there yet.
        if (!exists(inAppData))
            return new SettingsPlace(inProgram, null, null);
        // ReadFrom is set only here: the caller reads the per user file once, and writes then go
        // beside the program.
        return new SettingsPlace(inProgram, inAppData, "Settings read once from " + inAppData
            + "; from now on they are kept beside the program.");
    }

    /// <summary>Whether a folder can be written into - the one test that differs between hosts (spec §4.3).</summary>
    public static bool FolderWritable(string folder)
    {
        try
        {
            // A missing folder counts as writable where it can be created, and this creates it as
            // a side effect.
            Directory.CreateDirectory(folder);
            // The process id keeps two running copies from colliding on the probe, and
            // DeleteOnClose removes the probe when it is disposed.
            using var _ = new FileStream(Path.Combine(folder, $".write-test-{Environment.ProcessId}"),
                FileMode.Create, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            // Only these three exception kinds mean not writable; any other, such as a malformed
            // path, still propagates.
            return false;
        }
    }

    /// <summary>Where the saves go when the settings say nothing: beside the settings file (spec §4.3).</summary>
    public static string DefaultSaveFolder(string settingsPath) =>
        Path.Combine(Path.GetDirectoryName(Path.GetFullPath(settingsPath)) ?? ".", "saves");

    /// <summary>The player's settings, the defaults where the file is wanting - absent, empty or unreadable - validated on the way (specs §4.3, §5.5).</summary>
    public static GameSettings Read(string path)
    {
        // An absent file gives the defaults silently, with no message and no attempt at the
        // backup.
        if (!File.Exists(path)) return new GameSettings();
        var parsed = Parsed(path, out var problem);
        if (parsed is not null) return Validated(parsed);
        // a faulty file: the backup beside it, where that one reads
        var backup = path + ".bak";
        // The backup is tried only when the main file exists but fails to read, and the backup's
        // own problem is discarded.
        if (File.Exists(backup))
        {
            var backedUp = Parsed(backup, out _);
            if (backedUp is not null)
            {
                Console.WriteLine($"settings: {path} is not readable ({problem}); the backup {backup} is used");
                return Validated(backedUp);
            }
        }
        Console.WriteLine($"settings: {path} is not readable ({problem}); the defaults are used");
        return new GameSettings();
    }

    // the settings at a file's path, the problem at the side where the file will
    // not be read
    private static GameSettings? Parsed(string path, out string problem)
    {
        // The problem stays empty on success; callers read it only when null comes back.
        problem = "";
        try
        {
            // A document that is just the JSON literal null deserializes to null, so it is
            // reported the same way as a syntax error.
            return JsonSerializer.Deserialize<GameSettings>(File.ReadAllText(path), Json)
                ?? throw new JsonException("the file holds no settings");
        }
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException)
        {
            problem = e.Message;
            return null;
        }
    }

    private static GameSettings Validated(GameSettings read)
    {
        // Problems found during validation are printed and never fatal; the corrected settings are
        // what is returned.
        var settings = read.Validated(out var problems);
        foreach (var problem in problems)
            Console.WriteLine("settings: " + problem);
        return settings;
    }

    /// <summary>Writes the player's settings, the old file kept where it still reads (spec §5.5).</summary>
    public static void Write(string path, GameSettings settings)
    {
        // the file replaced safely, the old one kept where it still reads (§5.5)
        SafeFile.Write(path, Encoding.UTF8.GetBytes(ToJson(settings)), keepOld: true,
            differs: old => Parsed(old, out _) is not null);
    }

    /// <summary>The file's text for some settings, unabbreviated (spec §4.3).</summary>
    public static string ToJson(GameSettings settings) => GameSettingsJson.ToJson(settings);

    /// <summary>The settings a file's text says, with the problems the file holds; the complaining is the caller's (spec §4.3).</summary>
    public static GameSettings FromJson(string text, out IReadOnlyList<string> problems) =>
        GameSettingsJson.FromJson(text, out problems);

    /// <summary>The menus' own keys from a file at some path, the defaults where the file is absent (spec §4.2).</summary>
    public static MenuLayout ReadLayout(string? path)
    {
        // Unlike Read, errors from a malformed layout file are not caught here. A null document
        // gives the default layout.
        if (path is not null && File.Exists(path))
            return JsonSerializer.Deserialize<MenuLayout>(File.ReadAllText(path), Json) ?? new MenuLayout();
        return new MenuLayout();
    }

    /// <summary>The menus' prepared keys as the files hold them (spec §4.2).</summary>
    public static string LayoutJson(MenuLayout layout) => JsonSerializer.Serialize(layout, Json);

    /// <summary>Some settings with the flags set - each recognised value overriding the read file, the default where none is there (specs §4.1, §5.4).</summary>
    public static GameSettings WithFlags(GameSettings s, Func<string, string?> option,
        IReadOnlyList<string> arguments)
    {
        var display = s.Display;
        // The value must be exactly two parts split on a lowercase x, such as "1280x720". Anything
        // else, such as "1280x720x2", leaves the size unchanged.
        if (option("--size") is { } size && size.Split('x') is [{ } w, { } h]
            && int.TryParse(w, out var width) && int.TryParse(h, out var height))
            display = display with { Width = width, Height = height };
        // The --fullscreen flag is a bare switch and can only turn fullscreen on; it never clears
        // a true read from the file.
        display = display with { Fullscreen = display.Fullscreen || arguments.Contains("--fullscreen") };
        // For --vsync any value but "off" turns it on. The gamma is parsed with the invariant
        // culture so that "1.5" reads the same on every machine.
        display = display with
        {
            Vsync = option("--vsync") is { } vsync ? vsync != "off" : display.Vsync,
            Msaa = int.TryParse(option("--msaa"), out var msaa) ? msaa : display.Msaa,
            GpuDriver = option("--gpu-driver") ?? display.GpuDriver,
            Renderer = option("--renderer") ?? display.Renderer,
            Gamma = float.TryParse(option("--gamma"), NumberStyles.Float, CultureInfo.InvariantCulture, out var gamma) ? gamma : display.Gamma,
            UiScaling = option("--ui-scale") ?? display.UiScaling,
            Text = option("--text") ?? display.Text,
        };
        // A flag that is absent keeps the file's value, so the result holds no more than the file
        // plus the given overrides.
        return s with
        {
            Display = display,
            Camera = s.Camera with
            {
                StartView = option("--camera") ?? s.Camera.StartView,
                DebugViews = option("--debug-views") is { } debugViews ? debugViews != "off" : s.Camera.DebugViews,
            },
            Paths = s.Paths with
            {
                GameFolder = option("--game") ?? s.Paths.GameFolder,
                SaveFolder = option("--saves") ?? s.Paths.SaveFolder,
                NewGameSave = option("--new-game") ?? s.Paths.NewGameSave,
            },
        };
    }
}
