/*
 * Keeps held creatures and their trigger radii in two parallel 32-entry arrays packed at the
 * front. Check measures each held creature's flat distance from a member. Once the member is
 * inside the radius, it releases the entry. A held creature that is still living resumes its
 * stored action and gets a target found for the member, its object is made visible, and the entry
 * is removed either way.
 */
using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.PartyMovement;

namespace QUAVIRA.Core.Events;

/// Effects waiting for a member to step close (scenarios.c:2232-2264).
public sealed class HoldTriggers
{
    public const int Slots = 32;

    public int[] Creatures { get; } = new int[Slots];

    public float[] Radii { get; } = new float[Slots];

    public int Count { get; set; }

    /// <summary>
    /// Add does not look for duplicates, so one creature can be held more than once. Remove drops
    /// every copy.
    /// </summary>
    public void Add(int slot, float radius)
    {
        Creatures[Count] = slot;
        Radii[Count] = radius;

        Count = Count + 1 >= Slots ? Count : Count + 1;
    }

    public void Remove(int slot)
    {
        int i = 0;

        // i advances only when nothing was removed, because RemoveAt shifts the next entry into
        // position i.
        while (i < Count)
        {
            if (Creatures[i] == slot)
            {
                RemoveAt(i);
            }
            else
            {
                i++;
            }
        }
    }

    /// Run the trigger of every held creature a member has come close to.
    public void Check(EventWorld w, int member)
    {
        Vec3 pos = w.Creatures[member].Position;

        for (int i = 0; i < Count;)
        {
            int slot = Creatures[i];

            // Measured on the flat: the held creature is put at the
            // member's height.
            var held = w.Creatures[slot];
            Vec3 at = held.Position with { Y = pos.Y };

            // Entries beyond their radius stay. A reached entry is removed whatever its state, so
            // unused or dead creatures are simply dropped.
            if (PartyOrders.Distance(pos, at) > Radii[i])
            {
                i++;
                continue;
            }

            if (held.InUse != 0 && held.DeathState == 0)
            {
                if (held.Action == (ushort)CreatureAction.Held)
                {
                    // The action is restored from ActionArg, then the creature is given a target
                    // found for the member.
                    held.Action = (ushort)held.ActionArg;
                    w.Seams.SetTarget(slot, w.Seams.FindATarget(member), 1);
                }

                w.Objects.CreatureObjects[slot].Visible = 1;
            }

            RemoveAt(i);
        }
    }

    private void RemoveAt(int i)
    {
        // Shifts later entries down one place and keeps their order. The vacated last element
        // keeps its old values.
        Count--;

        for (int j = i; j < Count; j++)
        {
            Radii[j] = Radii[j + 1];
            Creatures[j] = Creatures[j + 1];
        }
    }
}
