namespace QUAVIRA.Runner.Menus;

/// <summary>
/// A settings menu row: static description + evaluators. No events, popups, or
/// actions — the screen derives all runtime state from its source. The screen
/// may synthesize rows to build sub-pages (e.g. one row per key action).
/// </summary>
public sealed record SettingRow(string Page, string Label,
    Func<GameSettings, string> Value,
    Func<GameSettings, int, GameSettings> Step,
    bool Restart = false)
{
    /// <summary>
    /// Null when the row has no key binding.
    /// </summary>
    public string? KeyAction { get; init; }
    /// <summary>
    /// Help defaults to an empty string, not null, so rows without help text need no null check.
    /// </summary>
    public string Help { get; init; } = "";
    /// <summary>
    /// Left unset, Place holds RowPlace's default value.
    /// </summary>
    public RowPlace Place { get; init; }

    /// <summary>Copy the value(s) this row edits from the unsaved draft into
    /// the runtime. Defaults to taking the edited settings as they are.
    /// </summary>
    public Func<GameSettings, GameSettings, GameSettings> Restore { get; init; }
        = (edited, _) => edited;
}
