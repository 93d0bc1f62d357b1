/*
 * Input that carries one path string to the launcher's screen.
 */
namespace QUAVIRA.Launcher;

public sealed record PathDropped(string Path) : LauncherInput;
