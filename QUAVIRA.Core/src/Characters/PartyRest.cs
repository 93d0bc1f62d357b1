/*
 * Advances party rest in whole game minutes. Run adds frame time to the shared RestState, and once
 * a minute's worth of milliseconds has built up it runs the fountain seam, clears a random mind
 * bit per member on even minutes, and rests each in-use member in partyOrder. Rest drains torches
 * and lowers fatigue. It then either bleeds a vampire or heals anyone else, and then regains mana,
 * marking panelDirty and calling seams.Told when anything changed. Heal, bleed and mana each fire
 * only on minutes divisible by an interval taken from an ability score, so state.Minute is the
 * clock all of them share.
 */
using System.Collections.Generic;
using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.Physics;

namespace QUAVIRA.Core.Characters
{
    /// <summary>
    /// Advances the party's state one rest minute at a time. It eases
    /// fatigue, heals or bleeds, makes members forget, and gives back mana.
    /// The heals depend on a member's traits and abilities, and on whether
    /// they are petrified, poisoned, diseased, or cursed by worn items.
    /// Fountains, torches and the page of a changed member are the seams
    /// the game hangs on this.
    /// </summary>
    public sealed class PartyRest
    {
        /// <summary>
        /// Milliseconds in one game minute at clock speed 1; Run divides this by the clock speed.
        /// </summary>
        private const int MinuteMs = 60000;
        /// <summary>
        /// Bound passed to random.Next when Forget picks which mind bit to clear.
        /// </summary>
        private const int MindBitsForgotten = 31;
        /// <summary>
        /// Indexes into PartyMember.Abilities; the fortitude score sets both the heal and the bleed
        /// intervals.
        /// </summary>
        private const int FortitudeAbility = 5;
        private const int SpiritualityAbility = 2;
        /// <summary>
        /// Longest wait in minutes between heals or mana gains, and also the numerator of both
        /// interval formulas.
        /// </summary>
        private const int MostInterval = 60;
        private const int MostVampireInterval = 10;
        private const int WeakBlood = 20;
        /// <summary>
        /// Bit flags in the value seams.WornItems returns; each one blocks its kind of recovery for
        /// that minute.
        /// </summary>
        private const int NoHealingCurse = 2;
        private const int NoManaCurse = 4;
        private const double ManaPerMinute = 10d;

        private readonly CreatureTable table;
        private readonly Party party;
        private readonly CharacterSheet sheet;
        /// <summary>
        /// Shared with the caller and changed in place by Forget; panelDirty is likewise written
        /// here for the caller to read.
        /// </summary>
        private readonly uint[] mindBits;
        private readonly GameRandom random;
        private readonly RestState state;
        private readonly bool[] panelDirty;
        private readonly IPartyRestSeams seams;

        public PartyRest(
            CreatureTable table,
            Party party,
            CharacterSheet sheet,
            uint[] mindBits,
            GameRandom random,
            RestState state,
            bool[] panelDirty,
            IPartyRestSeams seams)
        {
            this.table = table;
            this.party = party;
            this.sheet = sheet;
            this.mindBits = mindBits;
            this.random = random;
            this.state = state;
            this.panelDirty = panelDirty;
            this.seams = seams;
        }

        /// <summary>
        /// One frame of rest. <paramref name="rulesHere"/> is the
        /// auto-heal rule, already weighed against timed effects and
        /// combat; <paramref name="partyOrder"/> is the member order
        /// rest and its fountains take.
        /// </summary>
        public void Run(
            int frameMs,
            int clockSpeed,
            bool rulesHere,
            bool ramping,
            IReadOnlyList<int> partyOrder,
            int localPlayer)
        {
            // Skipped frames add nothing to state.Time, so time outside auto-heal or while ramping
            // never counts toward a minute.
            if (!rulesHere || ramping)
            {
                return;
            }

            state.Time += frameMs;
            // At clockSpeed 4 a game minute lasts 15000 ms; clockSpeed must not be zero.
            int minute = MinuteMs / clockSpeed;
            if (minute > state.Time)
            {
                return;
            }

            // Tested before state.Minute is incremented, so forgetting runs on every other minute,
            // starting with minute 0.
            if (state.Minute % 2 == 0)
            {
                Forget();
            }

            seams.Fountains();

            // Only one minute is subtracted and the overshoot is kept; if a long frame holds
            // several minutes, the rest are worked off one per later frame.
            state.Time -= minute;
            state.Minute++;
            foreach (int member in partyOrder)
            {
                // Members whose creature slot has InUse zero get no rest this minute.
                if (table[member].InUse != 0)
                {
                    Rest(member, localPlayer);
                }
            }
        }

        private void Forget()
        {
            for (int member = 0; member < mindBits.Length; member++)
            {
                int bit = random.Next(MindBitsForgotten);
                mindBits[member] &= ~(1u << bit);
            }
        }

        private void Rest(int member, int localPlayer)
        {
            // Runs before the petrified check, so a petrified member's torch still burns down.
            seams.DrainTorches(member);

            PartyMember m = party[member];
            if (m.Petrified != 0)
            {
                return;
            }

            // Called each minute for every member who is not petrified; its bits gate Heal and
            // RegainMana, and any nonzero value on its own makes Told fire.
            int curses = seams.WornItems(member, state.Minute);

            Creature c = table[member];
            // Fatigue is first capped at the limit and then lowered by one, with a floor of 0: a
            // limit of 50 with fatigue 70 gives 49.
            if (m.FatigueLimit < c.Fatigue)
            {
                c.Fatigue = m.FatigueLimit;
            }

            c.Fatigue = c.Fatigue <= 0 ? (short)0 : (short)(c.Fatigue - 1);
            m.Fatigue = c.Fatigue;

            // Vampires never take the Heal path; their hit points only drop through Bleed.
            if (sheet.TraitUsable(member, (int)Trait.Vampirism))
            {
                if (Bleed(member, m, c))
                {
                    // Setting bit 1 makes Told fire below even when no worn item set a bit.
                    curses |= 1;
                    panelDirty[member] = true;
                }
            }
            else if (Heal(member, m, c, curses))
            {
                curses |= 1;
                panelDirty[member] = true;
            }

            if (RegainMana(member, m, curses))
            {
                // Overwrites the worn-item bits with 1, which is all the check below still reads.
                curses = 1;
                panelDirty[member] = true;
            }

            if (curses != 0)
            {
                // The second argument tells the seam whether this member belongs to the local
                // player.
                seams.Told(member, localPlayer == m.Player);
            }
        }

        private bool Bleed(int member, PartyMember pc, Creature c)
        {
            // Fortitude 8 bleeds every 4 minutes. Fortitude 1 or less gives 0, which is clamped to
            // every minute. Fortitude 30 gives 15, which is clamped to every 10.
            int interval = Clamp(pc.Abilities[FortitudeAbility] / 2, MostVampireInterval);
            if (state.Minute % interval != 0)
            {
                return false;
            }

            // At 1 hit point or less the member is held at 1 and the bleed-out seam runs; the dead
            // line plays only if that left a nonzero DeathState.
            if (c.HitPoints <= 1)
            {
                c.HitPoints = 1;
                seams.BleedOut(member);
                if (c.DeathState != 0)
                {
                    seams.VampireLine(member, dead: true);
                }
            }
            else
            {
                short hp = (short)(c.HitPoints - 1);
                c.HitPoints = hp;
                c.MemberHitPoints = hp;
                // This warning repeats on every bleed minute while hit points stay below
                // WeakBlood.
                if (hp < WeakBlood)
                {
                    seams.VampireLine(member, dead: false);
                }
            }

            // True on every bleed minute, even when only the bleed-out seam ran, so the panel
            // refreshes.
            return true;
        }

        private bool Heal(int member, PartyMember pc, Creature c, int curses)
        {
            short fortitude = pc.Abilities[FortitudeAbility];
            // Nothing heals when hit points are at or above maximum, with no fortitude, while
            // poisoned or diseased, or when a worn item sets the no-healing bit.
            if (pc.MaxHitPoints <= c.MemberHitPoints
                || fortitude <= 0
                || c.Afflictions[Affliction.PoisonStrength] != 0
                || c.Afflictions[Affliction.Diseased] != 0
                || (curses & NoHealingCurse) != 0)
            {
                return false;
            }

            // Fortitude 4 heals every 15 minutes, or every 7 with Regeneration. Above 60 the
            // quotient is 0, and Clamp makes it every minute. The check above rules out a zero
            // divisor.
            int interval = MostInterval / fortitude;
            if (sheet.TraitUsable(member, (int)Trait.Regeneration))
            {
                interval /= 2;
            }

            interval = Clamp(interval, MostInterval);
            if (state.Minute % interval != 0)
            {
                return false;
            }

            // Heals one point, capped at the maximum, then copies the result into HitPoints.
            short hp = (short)(c.MemberHitPoints + 1);
            c.MemberHitPoints = hp > pc.MaxHitPoints ? pc.MaxHitPoints : hp;
            c.HitPoints = c.MemberHitPoints;
            return true;
        }

        private static int Clamp(int minutes, int most)
        {
            // Clamp(0, 60) is 1 and Clamp(75, 60) is 60, so every interval stays a nonzero divisor
            // for the modulo tests.
            if (minutes < 1)
            {
                return 1;
            }

            return minutes > most ? most : minutes;
        }

        private bool RegainMana(int member, PartyMember pc, int curses)
        {
            short spirituality = pc.Abilities[SpiritualityAbility];
            if (spirituality <= 0 || (curses & NoManaCurse) != 0)
            {
                return false;
            }

            // Spirituality 6 gives 10 minutes, or 1 mana a minute. Spirituality 2 gives 30
            // minutes, which ManaSeed cuts to 23, about 0.43 a minute.
            int interval = Clamp(MostInterval / spirituality, MostInterval);
            if (sheet.TraitUsable(member, (int)Trait.ManaSeed))
            {
                interval -= interval / 4;
            }

            // The gain for one minute is 10 divided by the interval plus the carried fraction, so
            // interval 10 gives exactly 1. The sum is stored first, so a minute that yields no
            // whole point still keeps its share.
            double gain = ManaPerMinute / interval + state.ManaFraction[member];
            state.ManaFraction[member] = (float)gain;

            float whole = (float)X87.Floor(gain);
            // With less than one whole point, the stored sum carries into the next minute.
            if (X87.BitsBelow(whole, 1f))
            {
                return false;
            }

            // Only the whole part is removed; the remainder stays in ManaFraction for this member.
            state.ManaFraction[member] -= whole;

            bool any = false;
            // Each school with a positive maximum gets the same whole amount, capped at that
            // maximum; schools with no maximum are skipped.
            for (int school = 0; school < pc.MaxMana.Length; school++)
            {
                if (pc.MaxMana[school] > 0)
                {
                    short mana = (short)X87.Chop((double)pc.Mana[school] + whole);
                    pc.Mana[school] = mana > pc.MaxMana[school] ? pc.MaxMana[school] : mana;
                    any = true;
                }
            }

            // True when any school could take mana, even if it was already full.
            return any;
        }
    }
}
