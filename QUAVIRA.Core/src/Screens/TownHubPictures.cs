namespace QUAVIRA.Core.Screens;

/// <summary>The sizes of the town screen's button pictures.</summary>
public sealed record TownHubPictures(ScreenSize LeftArrow, ScreenSize RightArrow, ScreenSize TownBall,
    ScreenSize SheetBall, ScreenSize PoolBall, ScreenSize Option, ScreenSize Step, ScreenSize Skull)
{
    /// <summary>
    /// The shared 29x29 option size.
    /// </summary>
    public static ScreenSize SharedOption { get; } = new(29, 29);

    /// <summary>The shared 23x25 step arrow size.</summary>
    public static ScreenSize SharedStep { get; } = new(23, 25);

    /// <summary>The shared 12x17 skull size.</summary>
    public static ScreenSize SharedSkull { get; } = new(12, 17);
}
