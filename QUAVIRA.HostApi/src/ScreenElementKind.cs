namespace QUAVIRA.HostApi;

/// <summary>
/// What an element is.
/// </summary>
public enum ScreenElementKind : byte
{
    /// <summary>
    /// Button is zero, so a default-initialized value reads as a button.
    /// </summary>
    Button = 0,
    View = 1,
    Portrait = 2,
    NameBar = 3,
    Text = 4,
}
