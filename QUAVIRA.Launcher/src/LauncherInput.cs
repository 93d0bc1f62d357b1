namespace QUAVIRA.Launcher;

/// <summary>
/// One interpreted input event for the welcome menu: the pointer over
/// and on the hit list, a key, typed text, a dropped path, a resize or a
/// close, mapped from whatever backend delivered it (the SDL host's
/// <c>SdlLauncherSurface</c>). Kept separate from the platform naming to
/// avoid saying mouse when the source could be anything else later.
/// </summary>
public abstract record LauncherInput;

/// <summary>A move of the pointer to a window point.</summary>
public sealed record PointerMoved(int X, int Y) : LauncherInput;

/// <summary>A press of the primary button at a window point.</summary>
public sealed record PointerPressed(int X, int Y) : LauncherInput;

/// <summary>A release of the primary button at a window point.</summary>
public sealed record PointerReleased(int X, int Y) : LauncherInput;
