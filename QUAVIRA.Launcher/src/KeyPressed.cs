/*
 * A key press for the screen, noting whether Shift or Control was held.
 */
namespace QUAVIRA.Launcher;

public sealed record KeyPressed(LauncherKey Key, bool Shift = false, bool Control = false) : LauncherInput;
