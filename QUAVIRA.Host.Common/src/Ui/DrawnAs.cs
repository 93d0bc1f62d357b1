namespace QUAVIRA.Host.Common.Ui;

/// <summary>
/// How a screen was put down, which a caller draws around.
/// </summary>
internal enum DrawnAs
{
    /// <summary>
    /// Drawn is the zero value, so a default `DrawnAs` reads as drawn.
    /// </summary>
    Drawn,
    Empty,
    Plain,
    Blank,
    PictureMissing,
}
