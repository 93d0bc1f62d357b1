using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using QUAVIRA.Runner.Menus;

namespace QUAVIRA.Launcher;

/// <summary>The launcher's model of its screen: what the player has chosen so far.</summary>
internal sealed class LauncherModel
{
    /// <summary>
    /// Must be spelled as in Pages, because the screen names its pages by those strings.
    /// </summary>
    public const string FilesPage = "Files";

    public LauncherModel(LauncherContext context)
    {
        _context = context;

        Settings = context.Settings;
        Found = context.FoundGameFolders ();

        // An empty save folder in the settings means the default place, kept here as null.
        SaveFolder = context.Settings.Paths.SaveFolder.Length > 0 ? context.Settings.Paths.SaveFolder : null;

        string typed = context.Settings.Paths.GameFolder;

        // A typed folder wins over found ones. An empty one counts as none typed.
        SetGameFolder (typed.Length > 0 ? typed : null);

        // The first found folder is tried only when no typed folder checked out.
        if (GameFolderChecked is null && Found.Count > 0)
        {
            // Only found folders record a source; typed ones leave it null.
            SetGameFolder (Found [0].Folder, Found [0].Source);
        }
    }

    public GameSettings Settings { get; private set; }

    /// <summary>Game folders found in well-known places, ready to be checked.</summary>
    public IReadOnlyList<(string Folder, string Source)> Found { get; }

    /// <summary>The folder as typed.  Checking it needs the disk, which is not part of the model.</summary>
    public string? GameFolder { get; private set; }

    /// <summary>The folder the player asked for, once it has checked out.</summary>
    public string? GameFolderChecked { get; private set; }

    /// <summary>Where it was found, when it was not typed.</summary>
    public string? GameFolderSource { get; private set; }

    /// <summary><c>null</c>: the default place for the saves.</summary>
    public string? SaveFolder { get; private set; }

    /// <summary>Where the saves will be.</summary>
    public string SaveFolderShown => SaveFolder ?? InGameSaves ?? _context.DefaultSaveFolder;

    /// <summary>Whether the saves are kept in the game's folder, where the game keeps them.</summary>
    public bool SavesInGameFolder => Settings.Paths.SavesInGameFolder;

    /// <summary>
    /// Where the saves are in the game's folder, if they are kept there.  <c>null</c> when they are not,
    /// when no game folder has been checked, or when the game has no save folder.
    /// </summary>
    public string? InGameSaves
    {
        get
        {
            if (SavesInGameFolder is false || GameFolderChecked is not { } folder)
            {
                return null;
            }

            // Null also when the context gives no GameSaves function.
            return _context.GameSaves?.Invoke(folder);
        }
    }

    /// <summary>Whether the saves are kept in the game's folder, and the game has no save folder.</summary>
    public bool InGameSavesUnavailable => SavesInGameFolder && InGameSaves is null;

    public void ToggleSavesKept()
    {
        Settings = Settings with
        {
            Paths = Settings.Paths with
            {
                SavesInGameFolder = !SavesInGameFolder
            }
        };

        // Goes back to the default, so a folder chosen under the old choice does not carry over.
        SaveFolder = null;
    }

    /// <summary>Whether a game folder has checked out, so that the game can be played.</summary>
    public bool CanPlay => GameFolderChecked is not null;

    /// <summary>The rows on a page.</summary>
    public static IReadOnlyList<SettingRow> RowsOf(string page)
    {
        return SettingRows.OnLauncher(page);
    }

    /// <summary>
    /// The player's entry for a setting on the command line, if they made one, which locks its row out.
    /// Arrowing does nothing, because the setting is already decided.
    /// </summary>
    public string? FixedBy(string label)
    {
        // Null means no command-line entry, so the row can be stepped.
        if (!_context.FixedKeys.TryGetValue(label, out var key))
        {
            return null;
        }

        return key;
    }

    /// <summary>Steps a setting by an arrow key, unless the player has locked it out on the command line.</summary>
    public bool Step(SettingRow row, int direction)
    {
        if (FixedBy(row.Label) is not null)
        {
            return false;
        }

        // The row returns new settings; the record is replaced, never changed in place.
        Settings = row.Step(Settings, direction);

        return true;
    }

    public void SetGameFolder(string? folder, string? source = null)
    {
        GameFolder = folder is null ? null : FullPath(folder);

        // A folder that fails the check leaves GameFolder set but GameFolderChecked null, so
        // CanPlay is false.
        GameFolderChecked = GameFolder is null ? null : _context.CheckGameFolder(GameFolder);
        GameFolderSource = GameFolderChecked is null ? null : source;

        // A new game folder can refuse a save folder chosen earlier. That folder then falls back
        // to the default.
        if (SaveFolder is { } saveFolder && GameFolderChecked is { } checkedFolder &&
            GameFolders.IsRefused(saveFolder, checkedFolder))
        {
            SaveFolder = null;
        }
    }

    /// <summary>Steps to a found game folder by a key, as with the settings' rows.</summary>
    /// <remarks>
    /// A folder that is not in the list steps to the first one found.
    /// </remarks>
    public void CycleFoundFolder(int step)
    {
        if (Found.Count == 0)
        {
            return;
        }

        // Matched as exact strings against GameFolder, which is already a full path.
        int at = Found.ToList().FindIndex(f => f.Folder == GameFolder);

        // Wraps around. With 3 found, at 0 and step -1, (0 - 1 + 3) % 3 = 2, the last one.
        at = at < 0 ? 0 : ((at + step) + Found.Count) % Found.Count;

        SetGameFolder(Found [at].Folder, Found [at].Source);
    }

    /// <summary>
    /// The game's save folder, as given.  Empty goes back to the default.  Returns <c>false</c>,
    /// changing nothing, when the folder given is refused beside the game's folder.
    /// </summary>
    public bool SetSaveFolder(string? folder)
    {
        // Whitespace alone counts as empty.
        if (string.IsNullOrWhiteSpace(folder))
        {
            SaveFolder = null;

            return true;
        }

        string full = FullPath(folder);

        // Refusal is checked only once a game folder has checked out; before that, any folder is
        // taken.
        if (GameFolderChecked is { } gameFolder && GameFolders.IsRefused(full, gameFolder))
        {
            return false;
        }

        SaveFolder = full;

        return true;
    }

    /// <summary>
    /// A path that Path.GetFullPath rejects is kept as given instead of throwing.
    /// </summary>
    static string FullPath(string folder)
    {
        try
        {
            return Path.GetFullPath(folder);
        }
        catch (Exception ex) when (
            ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return folder;
        }
    }

    /// <summary>
    /// What the screen produces when the player plays: the model's settings, with the game's folder checked
    /// and the save folder chosen.
    /// </summary>
    public GameSettings Result()
    {
        // An unchecked game folder leaves the settings' own folder as it was. The default save
        // folder is written as an empty string, which the constructor reads back as the default.
        return Settings with
        {
            Paths = Settings.Paths with
            {
                GameFolder = GameFolderChecked ?? Settings.Paths.GameFolder,

                SaveFolder = SaveFolder ?? ""
            }
        };
    }

    /// <summary>The pages, as the screen has them, because it names them the same way.</summary>
    public static IReadOnlyList<string> Pages { get; } = ["Files", "Display", "Sound"];

    private readonly LauncherContext _context; // the game's requirements, and the checks on the machine
}
