namespace QUAVIRA.Launcher;

/// <summary>The window's close button.</summary>
public sealed record CloseRequested() : LauncherInput;
