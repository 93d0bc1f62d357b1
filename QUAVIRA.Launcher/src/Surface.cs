using System;
using System.Collections.Generic;

namespace QUAVIRA.Launcher;

/// <summary>
/// A window to draw the launcher in; disposing it closes the window.
/// </summary>
public interface ILauncherSurface : IDisposable
{
    /// <summary>
    /// The drawing area, in pixels.
    /// </summary>
    (int Width, int Height) Size { get; }

    /// <summary>
    /// Shows one frame of pixels, at `Size`.
    /// </summary>
    void Present(ReadOnlySpan<uint> pixels);

    /// <summary>
    /// Waits for input and returns what came in.
    /// </summary>
    IReadOnlyList<LauncherInput> Wait();

    /// <summary>
    /// Turns text input on or off.
    /// </summary>
    void TextInput(bool on);

    /// <summary>
    /// The clipboard's text.
    /// </summary>
    string Clipboard();

    /// <summary>
    /// The folder chooser, if there is one.
    /// </summary>
    Func<string, string, string>? PickFolder { get; }
}

/// <summary>
/// A key the launcher reacts to.
/// </summary>
public enum LauncherKey
{
    Up,
    Down,
    Left,
    Right,
    Enter,
    Escape,
    Tab,
    Backspace,
    Paste,
}

/// <summary>
/// Shows the setup screen on a window it is given.
/// </summary>
public interface ILauncher
{
    /// <summary>
    /// Runs the launcher on `surface`.
    /// </summary>
    LauncherResult Run(LauncherContext context, ILauncherSurface surface);
}
