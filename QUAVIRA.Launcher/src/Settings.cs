namespace QUAVIRA.Launcher;

/// <summary>
/// An action the setup screen can take.
/// </summary>
public enum LauncherChoice
{
    Play,
    Quit,
}

/// <summary>
/// Why the launcher is shown.
/// </summary>
public enum LauncherReason
{
    FirstRun,
    GameNotFound,
    StartFailed,
    Asked,
}
