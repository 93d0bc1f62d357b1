/*
 * Keeps each member's hold on a prop or a dead creature in party.LatchedProp as a tag. PropTag or
 * CreatureTag picks the kind, and the low 16 bits give the slot. Latch first drops any earlier
 * hold, then checks the target, then settles contention with other party members, then toggles:
 * asking again for the previous tag lets go, and any other tag is held. ClearHold clears the held
 * flag on a prop or creature. Request wraps Latch between setting and clearing the member's action
 * lock and marks the panel dirty.
 */
using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.PartyMovement;
using QUAVIRA.Core.Physics;
using QUAVIRA.Core.World;

namespace QUAVIRA.Core.Composition;

// Holding a prop or a body by the hand. Asking for what the member already
// holds lets go; asking while someone else holds it takes it over only from a
// member who can't hold on.
public sealed class PropLatch
{
    private const int PropTag = 0x08000000;
    private const int CreatureTag = 0x20000000;
    private const int Slot = 0xFFFF;
    private const byte PulledByHand = 8;
    private const int CreatureLatched = 0x10000000;
    private const int CannotLine = 28;
    private const int HoldsLine = 29;
    private const int LetsGoLine = 30;

    private readonly CreatureTable creatures;
    private readonly ObjectWorld objects;
    private readonly PartyMotion party;
    private readonly PartyControls panels;
    private readonly IPropLatchSeams seams;

    public PropLatch(CreatureTable table, ObjectWorld world, PartyMotion motion,
        PartyControls controls, IPropLatchSeams seams)
    {
        creatures = table;
        objects = world;
        party = motion;
        panels = controls;
        this.seams = seams;
    }

    // The member's action stays locked while the latch changes.
    public void Request(int member, int tag)
    {
        party.ActionLock[member] = 1;
        party.PanelDirty[member] = true;
        Latch(member, tag);
        ClearHold(party.LatchedProp[member]);
        panels.PanelClear = 1;
        party.ActionLock[member] = 0;
        party.PanelDirty[member] = true;
    }

    public void Latch(int member, int tag)
    {
        int was = party.LatchedProp[member];
        // The old hold is dropped before any check, so a refused request still leaves the member
        // holding nothing.
        party.LatchedProp[member] = 0;
        ClearHold(was);
        int index = tag & Slot;
        string name;
        if ((tag & PropTag) != 0)
        {
            if (!objects.TerrainObjects.TryGetValue(index, out WorldObject obj)) return;
            name = seams.PropName(index);
            // A massless prop is refused, and so is one whose ModelRadius X87.BitsBelow reports as
            // under 1f.
            if (obj.PropMass == 0f || X87.BitsBelow(obj.ModelRadius, 1f))
            {
                seams.Talk(member, CannotLine, name);
                return;
            }
        }
        else if ((tag & CreatureTag) != 0)
        {
            if (creatures[index].InUse == 0) return;
            name = seams.CreatureName(index);
            // Only creatures at or past Dead can be held; living ones are refused.
            if (creatures[index].DeathState < DeathStates.Dead)
            {
                seams.Talk(member, CannotLine, name);
                return;
            }
        }
        else
        {
            return;
        }

        foreach (int other in objects.Party.ToArray())
        {
            // Each other holder of the same tag is checked in turn. The first one who is awake and
            // not paralyzed refuses the request, even after earlier sleepers were already made to
            // let go.
            if (other == member || tag != party.LatchedProp[other]) continue;
            // Unconscious members give it up; awake ones hold on, defiantly.
            if (creatures[other].Afflictions[Affliction.Asleep] == 0 &&
                creatures[other].Afflictions[Affliction.Paralyzed] == 0)
            {
                seams.Talk(member, CannotLine, name);
                return;
            }
            LetGo(other);
        }

        // Here LatchedProp is already 0, so asking again for the same tag works as letting go.
        if (tag == was)
        {
            party.LatchedProp[member] = 0;
            seams.Talk(member, LetsGoLine, name);
        }
        else
        {
            party.LatchedProp[member] = tag;
            seams.Talk(member, HoldsLine, name);
        }
    }

    public void LetGo(int member)
    {
        ClearHold(party.LatchedProp[member]);
        panels.PanelClear = 1;
        party.LatchedProp[member] = 0;
    }

    // A prop stops being held: its held flag drops, and so does a held
    // creature's.
    private void ClearHold(int latch)
    {
        // Example: a latch of 0x08000005 clears the PulledByHand bit on terrain object 5 and
        // leaves its other flag bits alone.
        if (latch == 0) return;
        int index = latch & Slot;
        if ((latch & PropTag) != 0)
        {
            if (objects.TerrainObjects.TryGetValue(index, out WorldObject obj))
                obj.ObjectFlags &= unchecked((byte)~PulledByHand);
        }
        else if ((latch & CreatureTag) != 0 && creatures[index].InUse != 0)
        {
            creatures[index].AiFlags &= ~CreatureLatched;
        }
    }
}
