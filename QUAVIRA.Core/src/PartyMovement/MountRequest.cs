/*
 * Handles a party member's request to climb on or off a monster or vessel, answering through the
 * seams with a spoken line and sometimes a sound. The mount must be in use, have a type, and carry
 * the animal-mount, ship or raft bit. Asking about the mount already ridden means getting off;
 * being on a different mount is refused. Otherwise the rider takes a seat through AddToMount, is
 * adjusted and stops walking, and a sound and reply are chosen by the mount's kind.
 */
using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.Physics;

namespace QUAVIRA.Core.PartyMovement;

// A party member asks a monster or vessel to let it climb on or off.
public static class MountRequest
{
    private const int OffLine = 10;
    private const int OffSaddledLine = 15;
    private const int OffVesselLine = 17;
    private const int OnLine = 9;
    private const int OnSaddledLine = 14;
    private const int OnVesselLine = 16;
    private const int FullLine = 23;
    private const int RidingLine = 31;
    private const int SaddledSound = 590;
    private const int VesselSound = 696;
    private const int HorseSound = 676;
    private const byte AnimalMount = 2;
    private const byte Ship = 64;
    private const byte Raft = 1;
    private const short NotRiding = -1;
    private const short NoSeat = -1;

    // tfall.c:31929.
    public static void Request(CreatureTable table, IMountRequestSeams seams, int rider,
        int mount)
    {
        var monster = table[mount];

        // An unused slot or one with no type ends the request with no reply; the pattern also
        // pulls both kind bytes for the checks below.
        if (monster.InUse == 0 || monster.Type is not
            {
                KindFlags: var kind, KindFlags2: var kind2
            })
        {
            return;
        }

        // Only an animal mount, a ship or a raft can be ridden; any other monster is ignored
        // silently.
        if ((kind & (AnimalMount | Ship)) == 0 && (kind2 & Raft) == 0)
        {
            return;
        }

        short riding = table[rider].Riding;

        if (riding == mount)
        {
            seams.Dismount(rider, mount);

            // Dismount can leave the rider still seated, and then nothing is said; only a cleared
            // Riding earns the off line.
            if (table[rider].Riding != NotRiding)
            {
                return;
            }

            int line = monster.DeathState == DeathStates.Mount ? OffSaddledLine : OffLine;
            // A vessel's off line takes precedence over the saddled or plain choice made just
            // above.
            seams.Talk(rider, Vessel(kind, kind2) ? OffVesselLine : line, string.Empty);

            return;
        }

        // Already on some other mount, so the request is refused with the riding line naming this
        // mount.
        if (riding != NotRiding)
        {
            seams.Talk(rider, RidingLine, seams.Name(mount));
            return;
        }

        if (seams.AddToMount(rider, mount) == NoSeat)
        {
            seams.Talk(rider, FullLine, seams.Name(mount));
            return;
        }

        seams.AdjustRider(rider, mount);
        seams.EndWalk(rider);

        int reply = OnLine;

        if (monster.DeathState == DeathStates.Mount)
        {
            seams.Sound(SaddledSound, mount);
            reply = OnSaddledLine;
        }

        // A ship or raft plays the vessel sound and answers with the vessel
        // line. tfall.c:32001.
        if ((kind & Ship) != 0)
        {
            seams.Sound(VesselSound, mount);
            reply = OnVesselLine;
        }

        if ((kind2 & Raft) != 0)
        {
            seams.Sound(VesselSound, mount);
            reply = OnVesselLine;
        }

        // Only a plain mount keeps OnLine here; for example, a saddled ship plays the saddled and
        // vessel sounds, answers with the vessel line, and gets no horse sound.
        if (reply == OnLine)
        {
            seams.Sound(HorseSound, mount);
        }

        seams.Talk(rider, reply, string.Empty);
    }

    /// <summary>
    /// Tests the same bits as Ship and Raft.
    /// </summary>
    private static bool Vessel(byte kind, byte kind2) => (kind & 0x40) != 0 || (kind2 & 1) != 0;
}
