using QUAVIRA.Core.Collision;

namespace QUAVIRA.Core.Events;

/// <summary>
/// The middle of a brush in world coordinates, for whatever needs a
/// position where the entity happens to stand (eventsc.c:3008; and
/// see commonsc.c:144 for the same arithmetic for a polygon).
/// </summary>
public static class EntityPlaces
{
    private const float Half = 0.5f;

    /// <summary>
    /// One BSP unit (cast 605).
    /// </summary>
    private const float WorldScale = 16f;

    /// <summary>
    /// The mins-to-maxs middle of the entity's model, scaled into the
    /// world at this map's origin (eventsc.c:3008-3026).
    /// </summary>
    public static Vec3 WorldPosition(BspEntities bsp, int entityId)
    {
        // The unsigned compare rejects negative ids too; an unknown id gives the zero vector.
        if ((uint)entityId >= (uint)bsp.Lookup.Length
            || bsp.Lookup[entityId] < 0)
        {
            return default;
        }

        PlacedModel model = bsp.Models[
            bsp.Entities[bsp.Lookup[entityId]].Model];
        // Mins (0,0,0) and maxs (4,2,8) give the middle (2,1,4), which lands at the origin plus
        // (32,16,64).
        Vec3 middle = VectorMath.Sum(
            model.Mins,
            VectorMath.Scale(
                VectorMath.Delta(model.Mins, model.Maxs),
                EntityPlaces.Half));

        return VectorMath.Sum(
            bsp.Origin,
            VectorMath.Scale(middle, EntityPlaces.WorldScale));
    }
}
