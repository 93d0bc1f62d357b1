namespace QUAVIRA.Core.Sound;

/// <summary>
/// What one frame tells the ambient sounds.
/// </summary>
/// <param name="FrameMs">The milliseconds this frame covers, which drive both clocks.</param>
/// <param name="Phase">The time of day's phase, 0 to 5.</param>
/// <param name="Spoke">The current weather, or underground the kind of place.</param>
/// <param name="InDungeon">Whether the party is underground.</param>
/// <param name="Camera">Where the camera is, around which the sounds are played.</param>
public readonly record struct AmbientFrame(
    int FrameMs,
    int Phase,
    int Spoke,
    bool InDungeon,
    Vec3 Camera);
