namespace QUAVIRA.Recording.Marks;

/// <summary>
/// Where a mark was left: the game-window coordinate it is keyed on, the screen position the host moves its pointer
/// to, the image cropped there, and what is known about that point.
/// </summary>
public sealed record MarkSpot(int WindowX, int WindowY, int ScreenX, int ScreenY, string Crop, PointFacts Facts);
