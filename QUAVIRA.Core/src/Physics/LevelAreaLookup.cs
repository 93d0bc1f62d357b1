namespace QUAVIRA.Core.Physics;

public static class LevelAreaLookup
{
    /// <summary>The area at a point, or the area bounds there when no area holds it.</summary>
    public static int AreaOrBoundsAt(this ILevelAreas areas, Vec3 at)
    {
        var area = areas.AreaAt(at);
        // -1 means no area holds the point, so the bounds stand in.
        if (area == -1)
        {
            return areas.AreaBoundsAt(at);
        }

        return area;
    }
}
