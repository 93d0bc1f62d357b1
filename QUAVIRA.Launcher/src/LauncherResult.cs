using QUAVIRA.Runner.Menus;

namespace QUAVIRA.Launcher;

/// <summary>
/// What the welcome menu returned when it closed.
/// </summary>
/// <param name="Choice">The launcher's exit code
/// (<see cref="LauncherExit"/>).</param>
/// <param name="Settings">The effective profile as edited on the
/// welcome menu — every drawn setting is its current value, the
/// <c>Cache_*</c> settings keep the launcher's values, the chosen UI
/// language is in the culture-settings entry, and the full-screen flag
/// in the window-settings entry. The launcher writes it back only on
/// <see cref="LauncherChoice.Play"/> (or when it already
/// failed).</param>
public sealed record LauncherResult(
    LauncherChoice Choice,
    GameSettings Settings);
