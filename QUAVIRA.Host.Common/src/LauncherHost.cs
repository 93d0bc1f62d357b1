namespace QUAVIRA.Host.Common
{
    using System.IO;
    using Microsoft.Win32;
    using QUAVIRA.Runner.Menus;
    using QUAVIRA.Launcher;

    /// <summary>
    /// Decides whether to show the launcher and with what settings the product starts.
    /// </summary>
    internal static class LauncherHost
    {
        /// <summary>The launch line's script switches, each of which keeps the launcher away.</summary>
        private static readonly IReadOnlyList<string> ScriptedFlags = ["--menu-keys", "--menu-clicks", "--playthrough", "--profile-tour", "--menu-pictures", "--launcher-pictures"];

        /// <summary>How the game folder is looked for: the disk, the registry, file reading, the fixed drives on Windows and the Linux places elsewhere.</summary>
        public static GameFolderProbes Probes { get; } = new GameFolderProbes(
            path => CaseInsensitivePaths.Disk.FindFile(path) != null,
            RegistryValue,
            ReadText,
            OperatingSystem.IsWindows() ? FixedDrives() : [],
            OperatingSystem.IsWindows() ? null : LinuxPlacesHere());

        /// <summary>Decides whether to start and with what inputs: the settings to start on, or null where the launcher was left without starting.</summary>
        public static GameSettings Prepare(string settingsPath, GameSettings file, Func<string, string> option, string[] arguments, string problem = null, string notice = null, Func<ILauncherSurface> openSurface = null, Func<bool> shiftHeld = null)
        {
            GameSettings settings = SettingsFile.WithFlags(file, option, arguments);
            // The rows the launch line fixes, keyed by row name with ordinal comparison.
            Dictionary<string, string> fixedRows = SettingNames.Fixed(option, arguments).ToDictionary(StringComparer.Ordinal);

            bool gameKnown = GameFolders.GameFolderIn(settings.Paths.GameFolder, Probes) != null;
            if (!gameKnown)
            {
                // A fixed game folder that does not resolve is not held fixed, so the launcher
                // lets the user choose one and AfterLauncher keeps that choice.
                fixedRows.Remove("Game folder");
            }

            // A problem always shows the launcher. Otherwise LauncherPlan weighs the no-launcher
            // switches, --setup, a held Shift (false where the host gives no check), whether the
            // game is found, and whether settings exist on disk or through --game.
            LauncherReason? reason = problem != null ? LauncherReason.StartFailed : LauncherPlan.Reason(NoLauncher(option, arguments), arguments.Contains("--setup"), shiftHeld?.Invoke() ?? false, gameKnown, File.Exists(settingsPath) || option("--game") != null);
            if (reason is not LauncherReason to)
            {
                return Resolved(settings, settingsPath); // the product starts on the inputs as given
            }

            // A surface is needed only when the launcher is shown; missing it then throws.
            LauncherResult result = Show(to, problem, settings, fixedRows, settingsPath, notice, openSurface ?? throw new InvalidOperationException("the launcher is to be shown but the host gave no surface for it"));
            // Saved before the choice is checked, so changes made in the launcher survive leaving
            // it without starting.
            Save(settingsPath, file, result, fixedRows);

            if (result.Choice != LauncherChoice.Play)
            {
                // Null tells the caller not to start.
                return null; // the process ends here
            }

            // The launch line's flags are applied again over the launcher's choice, as in
            // AfterLauncher.
            return Resolved(AfterLauncher(result.Settings, option, arguments, fixedRows), settingsPath);
        }

        /// <summary>
        /// The chosen settings with the launch line's flags over them, but with the game folder the
        /// launcher chose where the launch line fixes none.
        /// </summary>
        public static GameSettings AfterLauncher(GameSettings chosen, Func<string, string> option, string[] arguments, IReadOnlyDictionary<string, string> fixedRows)
        {
            GameSettings settings = SettingsFile.WithFlags(chosen, option, arguments);
            // The launch line wins on every setting except the game folder, which it wins only
            // where it fixes that row.
            return fixedRows.ContainsKey("Game folder") ? settings : settings with { Paths = settings.Paths with { GameFolder = chosen.Paths.GameFolder } };
        }

        /// <summary>
        /// Whether starting does not begin with the settings window: the documented switch, the
        /// environment variable it names, a scripted launch line, or the dummy video driver.
        /// </summary>
        public static bool NoLauncher(Func<string, string> option, string[] arguments)
        {
            // WW_NO_LAUNCHER counts only when non-empty. SDL_VIDEODRIVER=dummy is matched
            // case-insensitively.
            return arguments.Contains("--no-launcher") || Environment.GetEnvironmentVariable("WW_NO_LAUNCHER") is { Length: > 0 } || IsScripted(option, arguments) || string.Equals(Environment.GetEnvironmentVariable("SDL_VIDEODRIVER"), "dummy", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Whether the launch line is scripted, so the launcher stays away: a key or click script,
        /// a playthrough, the profile tour or the pictures renderers.
        /// </summary>
        public static bool IsScripted(Func<string, string> option, string[] arguments)
        {
            // A flag counts either as an option with a value or as a bare argument.
            return ScriptedFlags.Any(flag => option(flag) != null || arguments.Contains(flag));
        }

        /// <summary>
        /// The settings the product starts on: the game folder as the disk spells it, no saves
        /// folder inside the game folder, and the game's own saves folder where the settings ask
        /// for it and it can be written.
        /// </summary>
        public static GameSettings Resolved(GameSettings settings, string settingsPath, Func<string, bool> writable = null)
        {
            writable ??= SettingsFile.FolderWritable;

            string disk = GameFolders.GameFolderIn(settings.Paths.GameFolder, Probes);
            // A folder the probes cannot resolve is kept as given.
            PathSettings paths = disk != null ? settings.Paths with { GameFolder = disk } : settings.Paths;

            string saves = paths.SaveFolder;
            // A saves folder inside the game folder is dropped. The empty value makes the default
            // saves folder next to the settings file apply, as the message says.
            if (disk != null && saves.Length > 0 && GameFolders.IsRefused(saves, disk))
            {
                Console.WriteLine($"settings: the saves folder {saves} is inside the game folder; the product writes only the original's own saves folder there, so {SettingsFile.DefaultSaveFolder(settingsPath)} is used");
                paths = paths with { SaveFolder = "" };
            }

            // Only when no saves folder is set. Where the game's own folder is missing or not
            // writable, the default stays and a note is printed.
            if (paths.SaveFolder.Length == 0 && paths.SavesInGameFolder)
            {
                if (disk != null && writable(OriginalSaves(disk)))
                {
                    paths = paths with { SaveFolder = OriginalSaves(disk) };
                }
                else
                {
                    string cannot = disk == null ? "there is no game folder" : $"{OriginalSaves(disk)} cannot be written";
                    Console.WriteLine($"settings: the saves are to be kept in the game's own saves folder, but {cannot}; {SettingsFile.DefaultSaveFolder(settingsPath)} is used");
                }
            }

            return settings with { Paths = paths };
        }

        /// <summary>The game's own saves folder where it can be written; null otherwise.</summary>
        public static string WritableOriginalSaves(string gameFolder, Func<string, bool> writable = null)
        {
            writable ??= SettingsFile.FolderWritable;
            return writable(OriginalSaves(gameFolder)) ? OriginalSaves(gameFolder) : null;
        }

        /// <summary>The game's own saves folder as the disk spells it where it is there; the name otherwise.</summary>
        public static string OriginalSaves(string gameFolder)
        {
            // Where the folder is not on disk, the name GameFolders gives is returned, so the
            // result may not exist.
            return CaseInsensitivePaths.Disk.FindFolder(GameFolders.OriginalSaves(gameFolder)) ?? GameFolders.OriginalSaves(gameFolder);
        }

        private static LauncherResult Show(LauncherReason reason, string problem, GameSettings shown, IReadOnlyDictionary<string, string> fixedRows, string settingsPath, string notice, Func<ILauncherSurface> openSurface)
        {
            // The probes are passed as functions, so the launcher can check again each folder the
            // user picks.
            var context = new LauncherContext(shown, fixedRows, Version(), reason, problem, game => GameFolders.GameFolderIn(game, Probes), () => GameFolders.Found(AppContext.BaseDirectory, Probes), Path.GetFullPath(settingsPath), SettingsFile.DefaultSaveFolder(settingsPath), game => WritableOriginalSaves(game), notice, () => GameFolders.GogListedGone(Probes), () => ReportMaker.MakeFromLauncher(settingsPath));
            using ILauncherSurface surface = openSurface();
            return new Launcher().Run(context, surface);
        }

        /// <summary>
        /// Writes the chosen settings to the settings file; the file is left alone where nothing
        /// changed and either the launcher was cancelled or the file is already there.
        /// </summary>
        private static void Save(string settingsPath, GameSettings file, LauncherResult result, IReadOnlyDictionary<string, string> fixedRows)
        {
            GameSettings toSave = SettingNames.ForFile(result.Settings, file, fixedRows);
            // Nothing is written when the settings to save equal the file's and either the
            // launcher was cancelled or the file exists. So a first start still creates the file.
            if (toSave == file && (result.Choice == LauncherChoice.Quit || File.Exists(settingsPath)))
            {
                return;
            }

            try
            {
                SettingsFile.Write(settingsPath, toSave);
                Console.WriteLine($"settings: saved to {settingsPath}");
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                // A failed write is only reported; the chosen settings are still used for this
                // run.
                Console.Error.WriteLine($"settings: {settingsPath} could not be written ({error.Message}); the changes last until the program ends");
            }
        }

        private static string Version() => ProductVersion.Text;

        /// <summary>A registry value of the key under HKEY_LOCAL_MACHINE or HKEY_CURRENT_USER; null where the key, the value or the registry itself is missing.</summary>
        private static string RegistryValue(string key, string name)
        {
            // There is no registry off Windows.
            if (!OperatingSystem.IsWindows())
            {
                return null;
            }

            // HKEY_LOCAL_MACHINE is tried first, so its value wins over the current user's. Empty
            // and non-string values count as missing, and access errors skip to the next hive.
            foreach (RegistryKey hive in new[] { Registry.LocalMachine, Registry.CurrentUser })
            {
                try
                {
                    using RegistryKey opened = hive.OpenSubKey(key);
                    if (opened?.GetValue(name) is string value && value.Length > 0)
                    {
                        return value;
                    }
                }
                catch (Exception error) when (error is System.Security.SecurityException or UnauthorizedAccessException or IOException)
                {
                }
            }

            return null;
        }

        /// <summary>The text the file says, or null where it is not there or cannot be read.</summary>
        private static string ReadText(string path)
        {
            try
            {
                // A file removed between the check and the read ends in the caught IOException,
                // giving null.
                return File.Exists(path) ? File.ReadAllText(path) : null;
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                return null;
            }
        }

        /// <summary>This machine's Linux places, with their folders read from the disk.</summary>
        private static LinuxPlaces LinuxPlacesHere() => new(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), Environment.GetEnvironmentVariable, SubFolders, ["/run/media", "/media", "/mnt"]);

        private static IReadOnlyList<string> SubFolders(string folder)
        {
            try
            {
                // A missing or unreadable folder gives an empty list, not an error.
                return Directory.Exists(folder) ? Directory.GetDirectories(folder) : [];
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                return [];
            }
        }

        private static IReadOnlyList<string> FixedDrives()
        {
            try
            {
                // Only fixed drives are searched; removable and network drives are left out.
                return new List<string>(Array.ConvertAll(Array.FindAll(DriveInfo.GetDrives(), drive => drive.DriveType == DriveType.Fixed), drive => drive.RootDirectory.FullName));
            }
            catch (IOException)
            {
                return [];
            }
        }

    }
}
