/*
 * Input that carries a string of typed text to the launcher's screen.
 */
namespace QUAVIRA.Launcher;

public sealed record TextTyped(string Text) : LauncherInput;
