using System;
using System.Collections.Generic;
using System.Linq;
using QUAVIRA.Runner.Menus;

namespace QUAVIRA.Launcher;

/// <summary>
/// The labels of the launcher's rows that are not among the game's own settings.
/// </summary>
public static class SettingNames
{
    public const string GameFolder = "Game folder";
    public const string SaveFolder = "Saves folder";
    public const string SavesKept = "Saves kept";

    public const string SettingsFile = "Settings file";

    /// <summary>
    /// The command-line flags, and the rows each of them sets.
    /// </summary>
    private static readonly IReadOnlyList<(string Flag, string Row)> Flags =
    [
        ("--game", GameFolder),
        ("--saves", SaveFolder),
        ("--saves", SavesKept),
        ("--size", "Window size"),
        ("--vsync", "Vertical sync"),
        ("--msaa", "Anti-aliasing"),
        ("--gpu-driver", "GPU driver"),
        ("--renderer", "Renderer"),
        ("--gamma", "Brightness"),
        ("--ui-scale", "Interface scaling"),
        ("--text", "Interface text"),
        ("--camera", "Start view"),
        ("--debug-views", "Debug views"),
    ];

    /// <summary>
    /// The rows the game was started with a flag for, each with the flag that sets it.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Fixed(Func<string, string?> option, IReadOnlyList<string> arguments)
    {
        // Keyed by row label. "--saves" is listed for two rows, so that one flag fixes both of
        // them.
        Dictionary<string, string> rows = new(StringComparer.Ordinal);
        foreach ((string flag, string row) in Flags)
        {
            if (option(flag) is not null)
            {
                rows[row] = flag;
            }
        }
        // "--fullscreen" takes no value, so it is looked for among the bare arguments rather than
        // through `option`.
        if (arguments.Contains("--fullscreen"))
        {
            rows["Full screen"] = "--fullscreen";
        }
        return rows;
    }

    /// <summary>
    /// Takes from `file` the value of each row the command line sets; the launcher's edits keep
    /// the rest.
    /// </summary>
    public static GameSettings ForFile(GameSettings edited, GameSettings file, IReadOnlyDictionary<string, string> fixedRows)
    {
        // Each `with` makes a new record, so `edited` itself never changes.
        GameSettings result = edited;
        foreach (string row in fixedRows.Keys)
        {
            result = row switch
            {
                GameFolder when file.Paths.GameFolder.Length > 0 => result with { Paths = result.Paths with { GameFolder = file.Paths.GameFolder } },
                SaveFolder => result with { Paths = result.Paths with { SaveFolder = file.Paths.SaveFolder } },
                SavesKept => result with { Paths = result.Paths with { SavesInGameFolder = file.Paths.SavesInGameFolder } },
                _ => SettingRows.All.FirstOrDefault(r => r.Label == row)?.Restore(result, file) ?? result,
            };
        }
        return result;
    }
}
