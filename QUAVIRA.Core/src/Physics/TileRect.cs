/*
 * Holds counts West and North as inside, East and South as outside.
 */
namespace QUAVIRA.Core.Physics;

public readonly record struct TileRect(int West, int North, int East, int South)
{
    public bool Holds(int x, int z) =>
        x >= West && x < East && z >= North && z < South;
}
