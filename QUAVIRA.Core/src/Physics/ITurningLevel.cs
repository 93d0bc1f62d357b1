/*
 * Declares an area lookup by position and a per-tile water byte read by integer x and z.
 */
namespace QUAVIRA.Core.Physics;

public interface ITurningLevel
{
    int AreaAt(Vec3 position);
    byte TileWater(int x, int z);
}
