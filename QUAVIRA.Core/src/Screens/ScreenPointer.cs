namespace QUAVIRA.Core.Screens;

/// <summary>
/// The pointer for one frame: where it is, and which buttons changed. The driver maps its
/// own mouse or touch input to this.
/// </summary>
public readonly record struct ScreenPointer(int X, int Y, ScreenButtons Buttons)
{
    public bool Clicked => (Buttons & ScreenButtons.LeftPressed) != 0;

    public bool Held => (Buttons & ScreenButtons.LeftHeld) != 0;

    public bool RightClicked => (Buttons & ScreenButtons.RightPressed) != 0;

    /// <summary>
    /// Wheel up gives -1 and wheel down 1; with both flags set, up wins, and with neither the
    /// result is 0.
    /// </summary>
    public int Wheel => (Buttons & ScreenButtons.WheelUp) != 0 ? -1 : (Buttons & ScreenButtons.WheelDown) != 0 ? 1 : 0;
}
