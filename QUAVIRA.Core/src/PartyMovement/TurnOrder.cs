/*
 * Keeps the order in which a turn-based party hands control around. Init rotates the party to
 * begin at member, then moves member to the end, so turns start with whoever follows it.
 * NextToSteer picks the first member in that order who can act. Pass offers control to that member
 * through steer. In ramping frames it otherwise sets the auto jump clock from the waiting members.
 */
using System;
using System.Collections.Generic;
using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.Physics;

namespace QUAVIRA.Core.PartyMovement
{
    /// <summary>
    /// Whose turn a turn-based party runs next. The party holds its order as a circle that
    /// starts after the given member, who is put last.
    /// </summary>
    public sealed class TurnOrder
    {
        public int[] Next { get; } = new int[6];

        private const uint LongestWait = 0xFFFFFFF0u;

        public void Init(int member, IReadOnlyList<int> party)
        {
            int at = 0;
            while (at < party.Count && party[at] != member) at++;
            int n = 0;
            // E.g. party 10, 11, 12, 13 with member 12 rotates to 12, 13, 10, 11, and PutLast then
            // gives 13, 10, 11, 12.
            for (int i = at; i < party.Count; i++) Next[n++] = party[i];
            for (int i = 0; i < at; i++) Next[n++] = party[i];
            PutLast(member, party.Count);
        }

        public void PutLast(int member, int count)
        {
            int i = 0;
            while (i < count && Next[i] != member) i++;
            // A member not found in the first count slots overwrites the last slot.
            if (i == count) i = count - 1;
            for (; i < count - 1; i++) Next[i] = Next[i + 1];
            Next[count - 1] = member;
        }

        public int NextToSteer(int steered, int count, CreatureTable creatures)
        {
            for (int i = 0; i < count; i++)
            {
                int m = Next[i];
                var c = creatures[m];
                // Able means in use, alive, neither charmed nor insane, with an action no later
                // than Walking, and not the member already steered.
                if (c.InUse != 0 && c.DeathState == DeathStates.Alive
                    && c.Afflictions[Affliction.Charmed] == 0
                    && c.Afflictions[Affliction.Insane] == 0
                    && c.Action <= CreatureAction.Walking
                    && m != steered) return m;
            }
            return -1;
        }

        public void Pass(int steered, IReadOnlyList<int> party, CreatureTable creatures, bool ramping,
            PartyMotion motion, Func<int, int> steer)
        {
            if (creatures[steered].Action <= CreatureAction.Walking)
            {
                int ahead = NextToSteer(steered, party.Count, creatures);
                // Pass stops when an able member exists and steer returns anything but steered;
                // otherwise the ramping branch may run.
                if (ahead >= 0 && steer(ahead) != steered) return;
            }
            if (!ramping) return;
            // The auto jump clock takes the smallest PhaseClock among living waiting members,
            // counting only values below 0xFFFFFFF0; with none, the clock is left alone.
            uint longest = LongestWait;
            bool any = false;
            foreach (int member in party)
            {
                var c = creatures[member];
                if (c.InUse != 0 && c.DeathState == DeathStates.Alive
                    && c.Action == CreatureAction.Waiting && longest > c.PhaseClock)
                { any = true; longest = c.PhaseClock; }
            }
            if (any) motion.AutoJumpClock = (int)longest;
        }
    }
}
