using System;
using QUAVIRA.Core.Collision;
using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.Physics;
using QUAVIRA.Core.World;

namespace QUAVIRA.Core.Encounters
    {
    // Whether a place is hidden: its space must be free, and no live,
    // standing creature of the first six slots may be near enough and see
    // it. The space and sight checks are injected.
    public static class EncounterSight
    {
        public static bool Hidden(
            Vec3 at,
            int interior,
            CreatureTable table,
            ObjectWorld world,
            Func<Vec3, float, int, bool> spaceFree,
            Func<int, Vec3, Vec3, bool> visible)
        {
            // A place without free space hides nothing.
            if (!spaceFree(at, 544f, interior))
            {
                // The space is tested with a 544 radius in the given interior.
                return false;
            }

            // Only the first six slots can spot the place; a creature without an object in the
            // world is skipped.
            for (var who = 0; who < 6; who++)
            {
                var c = table[who];

                if (
                    c.InUse != 0
                    && c.DeathState < 3
                    && world.CreatureObjects.TryGetValue(who, out var obj)
                )
                {
                    var distance = (float)VectorMath.Magnitude(VectorMath.Delta(at, obj.CollisionBase));

                    // A NaN distance counts as near only when its sign bit is set; otherwise
                    // creatures nearer than 17408 spot the place if they can see it.
                    if ((float.IsNaN(distance) ? float.IsNegative(distance) : distance < 17408f) && visible(interior, at, obj.CollisionBase))
                    {
                        return false;
                    }
                }
            }

            return true;
        }
    }
}
