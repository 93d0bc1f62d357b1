/*
 * Puts a mount's rider back on the ground beside it. Blocked tries up to eight directions around
 * the mount's heading in a fixed order and raises each candidate to ground height, never below the
 * mount. It checks a clip line from the rider to the candidate at the rider's model height, plus
 * free space there. The rider moves to the first candidate that passes and false is returned; true
 * means none passed.
 */
using System;
using QUAVIRA.Core.Collision;
using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.Physics;

namespace QUAVIRA.Core.PartyMovement
{
    /// <summary>
    /// Finding the ground a mount's rider steps back onto.
    /// </summary>
    public sealed class RiderLanding
    {
        private CreatureTable creatures;
        private IPartyEntrySeams places;
        private Func<Vec3, Vec3, ClipResult> clip;
        private TrigTables trig;

        public RiderLanding(CreatureTable creatures, IPartyEntrySeams places, Func<Vec3, Vec3, ClipResult> clip, TrigTables trig)
        {
            this.creatures = creatures;
            this.places = places;
            this.clip = clip;
            this.trig = trig;
        }

        /// <summary>
        /// Each entry d is tried only if mask bit d is set, and it adds d times 128 to the heading;
        /// e.g. with heading 100, d = 2 aims at 356.
        /// </summary>
        private static ReadOnlySpan<int> Directions => [2, 6, 1, 7, 3, 5, 4, 0];

        public bool Blocked(int mount, int rider, int mask, float distance, float rise)
        {
            var from = creatures[mount].Position;
            int heading = X87.Chop(creatures[mount].Angles.Y);
            foreach (int d in Directions)
            {
                if ((mask & (1 << d)) == 0) continue;
                int aim = heading + (d << 7);
                var candidate = new Vec3(
                    (float)(from.X + (double)distance * trig.Sine(aim)),
                    from.Y,
                    (float)(from.Z + (double)distance * trig.Cosine(aim)));
                candidate = Grounded(candidate, rise, from.Y);
                int interior = places.InteriorAt(candidate);
                var peek = candidate with { Y = (float)((double)candidate.Y + places.ModelLift(rider)) };
                var probe = clip(creatures[rider].Position, peek);
                // Clip bit 8 in Returned rejects a candidate, as does a lack of 512 units of free
                // space in its interior.
                if ((probe.Returned & 8) == 0
                    && places.SpaceFree(probe.End, 512.0f, interior))
                {
                    // The rider is unfiled before its position changes and refiled after, so the
                    // world index follows it.
                    places.Unfile(rider);
                    creatures[rider].Position = candidate;
                    creatures[rider].Position = Grounded(candidate, rise, from.Y);
                    places.Refile(rider);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// The ground under a floor point, and never less: a point over a hollow the surface
        /// does not reach is kept at the mount's own height.
        /// </summary>
        private Vec3 Grounded(Vec3 at, float rise, float mountY)
        {
            at = places.Ground.AdjustBase(at, rise);
            return at.Y >= mountY ? at : at with { Y = mountY };
        }
    }
}
