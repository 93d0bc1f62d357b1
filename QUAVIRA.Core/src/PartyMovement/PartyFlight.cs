using System.Linq;
using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.Physics;
using QUAVIRA.Core.Text;

namespace QUAVIRA.Core.PartyMovement;

/// <summary>
/// Flight turning on or off for a whole controlled party at once. Taking off is refused — naming
/// the member that stopped it — whenever another member of the same player, not already hovering
/// and without faery wings, is dying, drowning or unconscious.
/// </summary>
public static class PartyFlight
{
    // text lines: taking off, landing, and refused
    private const int FlyLine = 103;
    private const int LandLine = 104;
    private const int CannotLine = 105;
    private const MoveFlags Lift = MoveFlags.LiftAllowed;

    /// <summary>
    /// Toggles flight for every member of the toggler's player. A hovering toggler brings them all
    /// down with their sink clocks cleared; otherwise they all take off, unless a member that
    /// cannot fly is down, in which case the refusal line is said and returned.
    /// <para>
    /// The toggler is then reset to the ready action and default gait, and the ready animation
    /// plays. Unless <paramref name="quiet"/> is set, a toggler doing anything but standing or
    /// walking is left alone and null is returned.
    /// </para>
    /// <para>Returns the line that was said.</para>
    /// </summary>
    public static string Toggle(
        CreatureTable table, IFlightSeams seams, int member, int quiet)
    {
        Creature toggler = table[member];

        // a member busy with anything but standing or walking is left alone
        if (quiet == 0 && toggler.Action is not (CreatureAction.Ready or CreatureAction.Walking))
        {
            return null!;
        }

        int player = seams.PlayerOf(member);
        // This is a deferred query that includes the toggler. It runs again on each foreach.
        var partyMembers = seams.Party.Where(m => seams.PlayerOf(m) == player);

        string line;
        // Only the toggler's own hover flag decides the direction. Every member is then set the
        // same way, whatever state it was in.
        if ((toggler.Flags & MoveFlags.Hover) != 0)
        {
            // everybody it controls goes back to the ground, and the sink clock starts over
            foreach (int other in partyMembers)
            {
                table[other].SinkTime = 0;
                table[other].Flags &= ~(Lift | MoveFlags.Hover);
            }

            line = CFormat.Sprintf(seams.Text(LandLine), [seams.Name(member)]);
        }
        else
        {
            // a member that cannot fly right now (not already hovering, without faery wings) and
            // is down stops the whole party's attempt
            foreach (int other in seams.Party)
            {
                Creature cannotFly = table[other];
                // The toggler itself is never checked, so a downed toggler does not block
                // take-off.
                if (other == member || seams.PlayerOf(other) != player || (cannotFly.Flags & MoveFlags.Hover) != 0
                    || seams.HasTrait(other, Trait.FaeryWings))
                {
                    continue;
                }

                // Any non-zero death state counts, not just one value.
                if (cannotFly.DeathState != 0 || cannotFly.Air <= 0
                    || cannotFly.Afflictions[(int)Affliction.Asleep] != 0)
                {
                    string name = seams.Name(other);
                    // The toggler's name comes first, then the name of the member in the way.
                    string cannot = CFormat.Sprintf(seams.Text(CannotLine), [seams.Name(member), name]);
                    if (quiet == 0)
                    {
                        seams.Say(cannot);
                    }

                    // This returns before any flag change or toggler reset, so a refusal leaves
                    // everything as it was. Quiet only keeps the line from being said.
                    return cannot;
                }
            }

            // everybody it controls goes up together, sink clocks cleared
            foreach (int other in partyMembers)
            {
                table[other].Flags |= Lift | MoveFlags.Hover;
                table[other].SinkTime = 0;
            }

            line = CFormat.Sprintf(seams.Text(FlyLine), [seams.Name(member)]);
        }

        // Only the toggler is reset; the other members keep their actions and gaits.
        toggler.Action = CreatureAction.Ready;
        toggler.ActionArg = 0;
        toggler.Gait = (int)Gait.Default;
        toggler.PhaseClock = 0;

        seams.PlayAnimation(member, seams.ReadyAnimation(member));

        // When quiet, the line is still built and returned, just not said.
        if (quiet == 0)
        {
            seams.Say(line);
        }

        return line;
    }
}
