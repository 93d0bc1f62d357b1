/*
 * Carries the party from one segment to another. Each in-use member of slots 0 to 5 is dismounted,
 * stripped of body parts, unfiled, removed from the registry and made relative to its interior's
 * BSP origin. Only then is the level written, unloaded and request.Segment loaded. Each member
 * then gets the origin of request.Bsp added back and is filed and dressed. Leave must run before
 * Unload so each interior and origin come from the segment being left.
 */
using System;
using QUAVIRA.Core.Collision;
using QUAVIRA.Core.Events;
using QUAVIRA.Core.Physics;

namespace QUAVIRA.Core.PartyMovement
{
    /// <summary>
    /// Taking the party through a segment door: moving each member out of the interior
    /// coordinates of one segment and into those of the next, and filing it back into the world.
    /// </summary>
    public static class SegmentTransfer
    {
        public const int RaisedSpoke = 8;

        public static SegmentRequest Run(ISegmentTransferSeams seams, int spoke, int steered, SegmentRequest request)
        {
            seams.CombatViewOff(steered);
            for (int m = 0; m < 6; m++)
            {
                seams.ForgetTargets(m);
                // Targets are forgotten in all six slots, used or not.
                if (seams.Creatures[m].InUse != 0) Leave(seams, m, spoke);
            }

            seams.ShowLoading();
            seams.FlushJournals();
            seams.WriteLevel(spoke);
            seams.Unload();
            seams.Load(request.Segment);

            for (int m = 0; m < 6; m++)
            {
                if (seams.Creatures[m].InUse != 0) Arrive(seams, m, request.Segment, request.Bsp);
            }

            if (request.Switch != NoSwitch) seams.SetSwitch(request.Switch, request.Status);
            seams.QuestStates();
            seams.ClearInput();
            // The returned copy keeps Segment and resets Bsp to 0, Switch to -1 and Status to 0.
            return request with { Bsp = 0, Switch = NoSwitch, Status = 0 };
        }

        private static void Leave(ISegmentTransferSeams seams, int m, int spoke)
        {
            short host = seams.Creatures[m].Riding;
            if (host != -1) seams.Dismount(m, host);
            seams.FreeBodyParts(m);
            seams.Unfile(m);
            seams.RemoveFromRegistry(m);

            Creature creature = seams.Creatures[m];
            int bsp = seams.InteriorOf(m);
            // A member outside any interior keeps its position as it is.
            if (bsp == -1) return;
            Vec3 origin = seams.Origin(bsp)
                ?? throw new InvalidOperationException($"the party stands in interior {bsp}, which holds no BSP");
            creature.Position = VectorMath.Delta(origin, creature.Position);
            // Spoke 8 lowers the stored position by 256 on leaving; Arrive adds 256 when its third
            // argument, request.Segment, equals 8.
            if (spoke == RaisedSpoke) creature.Position = VectorMath.Delta(Raise, creature.Position);
        }

        private static void Arrive(ISegmentTransferSeams seams, int m, int spoke, int bsp)
        {
            Creature creature = seams.Creatures[m];
            if (bsp != -1)
            {
                // On arrival, a BSP with no origin leaves the position unchanged, whereas Leave
                // throws in that case.
                if (seams.Origin(bsp) is { } origin)
                    creature.Position = VectorMath.Sum(creature.Position, origin);
                if (spoke == RaisedSpoke) creature.Position = VectorMath.Sum(creature.Position, Raise);
            }
            seams.File(m);
            // The model slot is 128 plus the member, e.g. 130 for member 2.
            seams.Dress(m, OwnModelSlot + m);
        }

        private static readonly Vec3 Raise = new(0.0f, 256.0f, 0.0f);
        private const int Members = 6;
        private const int OwnModelSlot = 128;
        private const int NoSwitch = -1;
    }
}
