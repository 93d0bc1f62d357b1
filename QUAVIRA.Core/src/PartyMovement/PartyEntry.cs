using System;
using System.Collections.Generic;
using System.Linq;
using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.Physics;
using QUAVIRA.Core.Screens;

namespace QUAVIRA.Core.PartyMovement;

/// <summary>Where a party lands, and which member follows which when they do.</summary>
public static class PartyEntry
{
    /// <summary>The row a member holds before one is chosen.</summary>
    private const byte NoRow = 6;

    /// <summary>The party is six long; six is full.</summary>
    private const int Rows = 6;

    /// <summary>How far out from the gate the first ring turns.</summary>
    private const float FirstRadius = 1280f;

    /// <summary>Each ring out from the gate is this much farther again.</summary>
    private const int RadiusStep = 1024;

    /// <summary>The rings stop short of this radius.</summary>
    private const int LastRadius = 10240;

    /// <summary>The clearance asked of a spot before a member is set down there.</summary>
    private const float Margin = 512.0f;

    /// <summary>Facings mask to a full turn.</summary>
    private const int AngleMask = 1023;

    /// <summary>Half a turn: added to a facing, it gives the reverse one.</summary>
    private const int HalfTurn = 512;

    /// <summary>
    /// The six directions tried on every ring, taken from the gate's own: front, then 170 each
    /// side, 340 each side, then behind.
    /// </summary>
    private static ReadOnlySpan<int> Directions => [0, 170, -170, 340, -340, HalfTurn];

    /// <summary>
    /// Puts member <paramref name="member"/> into a row: the row of the first other member of the
    /// same player that is in use, walking behind that member; failing that, the lowest row nobody
    /// in use holds, walking alone. With every row taken, the member's own number becomes its row.
    /// Writes <c>Follow[member]</c>.
    /// </summary>
    public static void Group(
        int member, IReadOnlyList<int> party, CreatureTable creatures, int[] follow)
    {
        Creature current = creatures[member];
        current.Group = Rows; // out of every row first, so the member does not count itself below

        // is there another member on our side?
        foreach (int other in party)
        {
            // This picks the first matching member in party order, not the row's leader, so the
            // member may follow anyone in that row.
            if (other != member
                && creatures[other].Player == current.Player
                && creatures[other].InUse != 0)
            {
                current.Group = creatures[other].Group;
                follow[member] = other;
                return;
            }
        }

        // nobody else on our side: the lowest row nobody is in
        for (byte row = 0; row < Rows; row++)
        {
            // A member not in use does not hold its row, whatever its Group says.
            bool someoneInRow = party.Any(p => creatures[p].InUse != 0 && creatures[p].Group == row);
            if (!someoneInRow)
            {
                current.Group = row;
                follow[member] = member;
                return;
            }
        }

        follow[member] = member; // every row taken: the member walks alone
        current.Group = (byte)member;
    }

    /// <summary>
    /// Puts everybody in <paramref name="leader"/>'s row behind them, and records them as that
    /// row's leader in <paramref name="bannerLeader"/>.
    /// </summary>
    public static void Lead(
        int leader, IReadOnlyList<int> party, CreatureTable creatures, int[] follow, int[] bannerLeader)
    {
        byte row = creatures[leader].Group;
        foreach (int member in party)
        {
            // This has no in-use check, and the leader matches its own row, so it ends up
            // following itself.
            if (creatures[member].Group == row)
            {
                follow[member] = leader;
            }
        }

        // The row indexes bannerLeader directly, so the leader's Group has to fall within that
        // array.
        bannerLeader[row] = leader; // recorded per row, so parties keep theirs apart
    }

    /// <summary>Hands <paramref name="row"/>'s lead to the first party member in that row.</summary>
    public static void LeadRow(
        int row, IReadOnlyList<int> party, CreatureTable creatures, int[] follow, int[] bannerLeader)
    {
        // With nobody in the row, nothing changes and the row's old leader stays recorded.
        foreach (int member in party)
        {
            if (creatures[member].Group == row)
            {
                Lead(member, party, creatures, follow, bannerLeader);
                return; // the first member in the row leads
            }
        }
    }

    /// <summary>
    /// Sets down every member of <paramref name="player"/> facing the gate's own direction, at the
    /// first of <see cref="Directions"/> around a point in front of the gate where the seams say
    /// there is room. When no direction of a ring is free, the radius steps out a ring and the
    /// directions are tried again, short of <see cref="LastRadius"/>.
    /// <para>
    /// False when a member found no free spot on any ring.
    /// </para>
    /// </summary>
    public static bool PlaceAroundEntry(
        int player,
        EntryPlace entry,
        IReadOnlyList<int> party,
        CreatureTable creatures,
        Vec3[] cameraRotation,
        TrigTables trig,
        IPartyEntrySeams seams)
    {
        // the reverse of the gate's own facing
        int lookBack = (entry.Direction + HalfTurn) & AngleMask;

        // the rings turn around a point the first radius out along it, on the gate's own level
        var centre = new Vec3(
            (float)(entry.X + (double)FirstRadius * trig.Sine(lookBack)),
            entry.Y,
            (float)(entry.Z + (double)FirstRadius * trig.Cosine(lookBack)));

        // Declared outside the member loop, so the radius is never reset: each member starts on
        // the ring where the one before was seated. The rings tried are 1280, 2304, … 9472, nine
        // in all.
        int radius = (int)FirstRadius;
        foreach (int member in party)
        {
            if (creatures[member].Player != player)
            {
                continue;
            }

            bool seated = false;
            // The do-while tries the current ring before the radius test, so a member that follows
            // one seated on the 9472 ring still gets that ring.
            do // every direction on this ring, then the next ring out
            {
                // The loop stops at the first free direction, so the order of Directions is the
                // order of preference.
                for (int attempt = 0; attempt < Directions.Length && !seated; attempt++)
                {
                    // The offsets are taken away from the gate's facing and masked to a turn. With
                    // the gate at 100 and offset 170, that is -70 & 1023 = 954.
                    int direction = (entry.Direction - Directions[attempt]) & AngleMask;

                    var at = new Vec3(
                        (float)(centre.X + (double)radius * trig.Sine(direction)),
                        centre.Y,
                        (float)(centre.Z + (double)radius * trig.Cosine(direction)));
                    at = seams.Ground.AdjustBase(at, 0f);

                    // The interior is looked up at the point as adjusted, not at the raw ring
                    // point.
                    int interior = seams.InteriorAt(at);

                    // the point being tried, raised to the model's own height for this member
                    var head = at;
                    head.Y = seams.ModelLift(member) + at.Y;

                    if (seams.SpaceFree(head, Margin, interior))
                    {
                        // The gate's direction is passed, not the ring direction, so every member
                        // faces the same way whichever side it lands on.
                        SetDown(member, at, entry.Direction, creatures[member], cameraRotation, seams);
                        seated = true;
                    }
                }

                // no direction of this ring was free — out another ring and over it again
                if (!seated)
                {
                    // After a failure at 9472 the radius reaches 10496, and the while test then
                    // ends the search.
                    radius += RadiusStep;
                }
            }
            while (radius < LastRadius && !seated);

            // Members already set down stay where they are when a later one fails; nothing is
            // undone.
            if (!seated)
            {
                return false; // no room for this member even on the widest ring
            }
        }

        // This is also true when no party member belongs to the player.
        return true;
    }

    private static void SetDown(
        int member, Vec3 at, int direction, Creature c, Vec3[] cameraRotation, IPartyEntrySeams seams)
    {
        // Position, angles and matrix all change between Unfile and Refile; any new change to them
        // belongs inside that pair.
        seams.Unfile(member);

        // The point is passed through AdjustBase a second time here, even though the ring search
        // already adjusted it.
        c.Position = seams.Ground.AdjustBase(at, 0f);
        c.Angles = new Vec3(0f, direction, 0f); // facing the gate's own way
        // This runs only after both position and angles are written.
        CreatureMotion.UpdateMatrix(c);
        cameraRotation[member] = new Vec3(0f, direction, 0f);

        seams.Refile(member);

        // the walk goal is the spot landed on, raised to the model's height
        c.WalkGoal = c.Position with { Y = seams.ModelLift(member) + c.Position.Y };
    }
}
