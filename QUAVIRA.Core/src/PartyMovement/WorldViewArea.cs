/*
 * A world view rectangle with two layout flags; Initial starts at 100,0, sized 440 by 374.
 */
namespace QUAVIRA.Core.PartyMovement;

public readonly record struct WorldViewArea(int X, int Y, int Width, int Height, bool Half, bool ShortDialog)
{
    public static WorldViewArea Initial { get; } =
        new(100, 0, 440, 374, false, false);
}
