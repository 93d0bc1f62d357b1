/*
 * Prepares a rider's size and its mount's height once the rider is seated. A hovering rider is
 * landed first. When the mount is in the Mount death state or has the vessel-kind bits, the
 * Captive flag is cleared and nothing else changes.
 */
using QUAVIRA.Core.Collision;
using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.Physics;
using MoveFlags = QUAVIRA.Core.Physics.MoveFlags;

namespace QUAVIRA.Core.PartyMovement;

// tfall.c:31878. A hovering rider lands. A rider on a vessel keeps its size;
// one on anything else sits, and the mount's height takes the rider in.
public static class MountRider
{
    private const int RidingSequence = 181;
    private const int SaddleAttach = 24;
    private const int FirstMonster = 6;
    private const byte NoRiderKind = 0x40;
    private const byte NoRiderKind2 = 1;
    private const double MemberHeightShare = 3.0 / 4.0;
    private const double Sitting = 0.5;

    public static void Adjust(CreatureTable table, IMountRiderSeams seams, int rider, int mount)
    {
        var m = table[rider];

        if ((m.Flags & MoveFlags.Hover) != 0)
        {
            seams.Land(rider);
        }

        var monster = table[mount];
        bool noSaddle = monster.DeathState == DeathStates.Mount ||
                        monster.Type is { } type &&
                        ((type.KindFlags & NoRiderKind) != 0 ||
                         (type.KindFlags2 & NoRiderKind2) != 0);

        if (noSaddle)
        {
            m.AiFlags &= ~MarchFlag.Captive;
            return;
        }

        m.AiFlags |= MarchFlag.Captive;

        // Monster riders (index 6 and up) with a riding sequence use the model height at that
        // sequence's first frame; others use three quarters of the frame-0 height, so 80 becomes
        // 60 and then 30 after sitting.
        m.Height = rider >= FirstMonster && seams.HasAnimation(rider, RidingSequence)
            ? seams.ModelHeight(rider, seams.FirstFrame(rider, RidingSequence))
            : (float)(seams.ModelHeight(rider, 0) * MemberHeightShare);

        m.Height = (float)(m.Height * Sitting);

        var attach = seams.AttachBase(mount, seams.HasSaddle(mount) ? SaddleAttach : 0);
        // The mount's height becomes the Y part of the delta to the attach point plus the rider's
        // sitting height, e.g. 40 and 30 give 70.
        monster.Height = (float)((double)VectorMath.Delta(monster.Position, attach).Y + m.Height);
    }
}
