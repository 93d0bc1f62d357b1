/*
 * Declares area lookups by position and a contents query for a point within a given area.
 */
namespace QUAVIRA.Core.Physics;

public interface ILevelAreas
{
    int AreaAt(Vec3 position);
    int AreaBoundsAt(Vec3 position);
    int LeafContents(int area, Vec3 point);
}
