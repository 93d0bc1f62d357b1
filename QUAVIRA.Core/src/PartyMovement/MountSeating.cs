using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.Physics;
using QUAVIRA.Core.World;

namespace QUAVIRA.Core.PartyMovement;

// tfall.c:33246. The riders already aboard are moved onto the part of the
// monster they are seated on, and ride with it until they get off.
public sealed class MountSeating
{
    private readonly CreatureTable table;
    private readonly ObjectWorld world;
    private readonly IMountSeams seams;
    private const int NoRider = -1;
    private const int SaddleAttach = 24;
    private const int TurnTolerance = 32;
    private const byte ShipKind = 64;
    private const byte ShipKind2 = 1;
    private const double ShipDeck = 2096d;
    private const double SaddleLift = 64d;

    public MountSeating(CreatureTable table, ObjectWorld world, IMountSeams seams)
    {
        this.table = table;
        this.world = world;
        this.seams = seams;
    }

    // Returns the slot it was given.
    public int Seat(int mon, int slot)
    {
        // A slot of -1 comes back unchanged, and Prepare is not called.
        if (slot == NoRider)
        {
            return slot;
        }

        seams.Prepare(mon);
        var monster = table[mon];

        for (int place = 0; place < seams.Seats(slot); place++)
        {
            int rider = seams.Rider(slot, place);

            if (rider == NoRider)
            {
                continue;
            }

            var m = table[rider];

            Vec3 seat;

            // On a ship or raft every rider gets the same point: 2096 above the monster's
            // position, or 64 above saddle attach point 24 when it has a saddle.
            if (monster.Type is { } type && ((type.KindFlags & ShipKind) != 0 ||
                                             (type.KindFlags2 & ShipKind2) != 0))
            {
                var deck = monster.Position;
                deck.Y = (float)(monster.Position.Y + ShipDeck);
                seat = deck;

                if (seams.HasSaddle(mon))
                {
                    seat = seams.AttachBase(mon, SaddleAttach);
                    var lifted = seat;
                    lifted.Y = (float)(seat.Y + SaddleLift);
                    seat = lifted;
                }
            }
            else if (seams.HasSaddle(mon))
            {
                // Only the first rider can use the saddle bone; the rest are
                // left where they are.
                if (place != 0)
                {
                    continue;
                }

                seat = seams.AttachBase(mon, SaddleAttach);
            }
            else
            {
                // Without a saddle, each place uses the attach point with its own number.
                seat = seams.AttachBase(mon, place);
            }

            var body = world.CreatureObjects[rider];
            // The rider is unlisted at its old position before it moves and listed again at the
            // seat.
            seams.Unlist(body, m.Position);

            m.Position = seat;

            if (monster.DeathState == DeathStates.Mount)
            {
                // tfall.c:33402. A rider turns to follow once its own facing
                // is more than 32 away either way.
                int turned = CreatureMotion.AngleDifference(X87.Chop(monster.Angles.Y),
                    X87.Chop(m.Angles.Y));

                if (seams.RidersFollowTurns(slot) && (turned > TurnTolerance || turned < -TurnTolerance))
                {
                    seams.Turn(rider, X87.Chop(monster.Angles.Y));
                }
            }
            else
            {
                // Other mounts pass their whole set of angles to the rider. Orientation is copied
                // in every case.
                m.Angles = monster.Angles;
            }

            m.Orientation = monster.Orientation;

            seams.List(body, m.Position);
            body.SetCollisionBase(m.Position);
        }

        return slot;
    }
}
