namespace QUAVIRA.Launcher;

/// <summary>
/// One interpreted input event for the welcome menu: the pointer over
/// and on the hit list, mapped from whatever backend delivered it
/// (<see cref="GlfwLauncherView"/>'s mouse callbacks under Linux, the
/// synthesized move and click of the Windows JSON dispatch). Keyboard
/// and scroll events do not arrive this way — they are handled inside
/// the windows. Kept separate from the platform naming to avoid saying
/// mouse when the source could be anything else later.
/// </summary>
public abstract record LauncherInput;

/// <summary>A move of the pointer to a window point.</summary>
public sealed record PointerMoved(int X, int Y) : LauncherInput;

/// <summary>A press of the primary button at a window point.</summary>
public sealed record PointerPressed(int X, int Y) : LauncherInput;

/// <summary>A release of the primary button at a window point.</summary>
public sealed record PointerReleased(int X, int Y) : LauncherInput;
