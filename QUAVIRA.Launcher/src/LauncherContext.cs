using QUAVIRA.Runner.Menus;

namespace QUAVIRA.Launcher;

/// <summary>
/// Everything the welcome menu needs to show and what it returns.
/// </summary>
/// <param name="Settings">The effective profile — drawn values plus
/// the <c>Cache_*</c> settings, the chosen UI language, and the
/// full-screen flag.</param>
/// <param name="FixedKeys">The read-only settings to show above the
/// editable fields and to always write back unchanged; empty when
/// there are none.</param>
/// <param name="Version">The launcher version, written next to the
/// logo.</param>
/// <param name="Reason">Why the launcher was opened — decides the
/// wording and the choices (<see cref="LauncherReason"/>).</param>
/// <param name="Problem">A one-line description of the problem when
/// <paramref name="Reason"/> is the error reason, otherwise
/// <c>null</c>.</param>
/// <param name="CheckGameFolder">Checks a chosen folder: it returns
/// the game folder it holds, the folder itself or the game's folder
/// one level down (<see cref="GameFolders.GameFolderIn"/>), or
/// <c>null</c> when the required files are not there.</param>
/// <param name="FoundGameFolders">The game folders that are already
/// installed, with how each of them was found (the GOG install, an
/// External <c>game.ini</c>, a copy in a well-known place); empty
/// when the game is not found.</param>
/// <param name="SettingsFile">The settings profile — the Save setting
/// edited here.</param>
/// <param name="DefaultSaveFolder">The built-in default save folder,
/// shown when the Save setting is empty.</param>
/// <param name="GameSaves">Looks up, on the given Save folder, the
/// game's own folders for its saved games (in settings.json form,
/// like <c>engine/savegames</c>). Optional: the default scans the
/// folder itself.</param>
/// <param name="Notice">The notice text shown on the Settings screen
/// — the legal notice and the license resources below it — when the
/// notice version in use is current, <c>null</c> to skip the screen.
/// The UI builds the two paragraphs apart by splitting the text on an
/// empty line (<see cref="TextScreen.Paragraphs"/>).</param>
/// <param name="GogListedGone">Lists the GOG game titles that are no
/// longer installed, literally the text the launcher's window titles
/// use, or <c>null</c> when there are none.</param>
/// <param name="ReportProblem">Returns the problem report text;
/// optional.</param>
public sealed record LauncherContext(
    GameSettings Settings,
    IReadOnlyDictionary<string, string> FixedKeys,
    string Version,
    LauncherReason Reason,
    string? Problem,
    Func<string, string>? CheckGameFolder,
    Func<IReadOnlyList<(string Folder, string Source)>> FoundGameFolders,
    string SettingsFile,
    string DefaultSaveFolder,
    Func<string, string>? GameSaves = null,
    string? Notice = null,
    Func<string?>? GogListedGone = null,
    Func<string?>? ReportProblem = null);
