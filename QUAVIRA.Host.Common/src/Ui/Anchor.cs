namespace QUAVIRA.Host.Common.Ui;

/// <summary>
/// Where a menu's backdrop sits in the window when its size and the window's do not agree.
/// </summary>
internal enum Anchor
{
    /// <summary>
    /// Centre is the zero value, so a default `Anchor` centres.
    /// </summary>
    Centre,
    Left,
    Right,
    Bottom,
}
