namespace QUAVIRA.Runner.Prototype;

/// <summary>
/// The prototype's buttons, as bits of a frame's pressed buttons. CloseWindow is the top bit,
/// the one every host sets when its window is closed (the walk's <c>WalkButtons.CloseWindow</c>).
/// </summary>
[Flags]
public enum PrototypeButtons : ushort
{
    None        = 0,
    Status      = 0x0001,
    Close       = 0x0002,
    Menu        = 0x0004,
    Save        = 0x0008,
    Load        = 0x0010,
    Cancel      = 0x0020,
    Quit        = 0x0040,
    CloseWindow = 0x8000,
}
