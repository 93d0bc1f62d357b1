/*
 * Implements the spell accumulation seams by handing each call to one collaborator, adding nothing
 * of its own beyond the report lines. FightDeeds and WalkEffects are reached through delegates
 * invoked on every call, so each call uses whatever those delegates return at that moment. Petrify
 * and VampireHeal only build their text into _line, and SendLine sends it later, so a caller gets
 * the fresh line only by calling SendLine after one of them. When messages is null no text is
 * built or sent, but the game effects still happen.
 */
using System;
using System.Linq;

using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.Fight;
using QUAVIRA.Core.Physics;
using QUAVIRA.Core.Sound;
using QUAVIRA.Core.SpellAnimation;
using QUAVIRA.Core.Text;
using QUAVIRA.Core.World;

namespace QUAVIRA.Core.Composition
{
    #region WalkAccumulationSeams
    /// <summary>
    /// The frame interpreter's accumulation seams wired to the built walk: rolls and
    /// tiring through the fight's damage rules, Focus over the creature's magic focus,
    /// the spell-effect queries through the deeds' SpellEffects at the creature body's
    /// collision base, petrify and vampire healing with their report lines, the queued
    /// line, NothingLine (the unmatched-target text), NpcReacts, creature decisions
    /// SetTarget, explosions through Making and sounds through the world sounds.
    /// </summary>
    public sealed class WalkAccumulationSeams : ISpellAccumulationSeams
    {
        private readonly ObjectWorld world;

        private readonly Fight.Fight fight;

        /// <summary>
        /// Invoked anew by Focus, Helpers, Petrify, VampireHeal and NpcReacts; nothing it returns
        /// is kept in this class.
        /// </summary>
        private readonly Func<FightDeeds> deeds;

        private readonly CreatureDecisions decisions;

        private readonly Func<WalkEffects> effects;

        private readonly WorldSounds worldSounds;

        private readonly WalkMessages messages;

        /// <summary>
        /// Read only by Petrify, for the target's DeathState.
        /// </summary>
        private readonly CreatureTable table;

        /// <summary>
        /// Holds the last report text built by Petrify or VampireHeal and is empty until then.
        /// SendLine does not clear it, so a second SendLine repeats the same line.
        /// </summary>
        private string[] _line;

        /// <summary>
        /// Effect code placed in the FightReport that Petrify builds.
        /// </summary>
        private const int StoneEffect = 8;

        /// <summary>
        /// Text index of the SpellReport that NothingLine sends.
        /// </summary>
        private const int NothingText = 8;

        #region Construction
        public WalkAccumulationSeams(ObjectWorld world, Fight.Fight fight, Func<FightDeeds> deeds, CreatureDecisions decisions, Func<WalkEffects> effects, WorldSounds worldSounds, WalkMessages messages, CreatureTable table)
        {
            this.world = world;
            this.fight = fight;
            this.deeds = deeds;
            this.decisions = decisions;
            this.effects = effects;
            this.worldSounds = worldSounds;
            this.messages = messages;
            this.table = table;
            this._line = Array.Empty<string>();
        }
        #endregion
        #region Message lines
        /// <summary>
        /// Turns a creature index into a position, so spell damage and afflictions are placed at
        /// that creature's collision base rather than at a point passed in.
        /// </summary>
        private Vec3 Place(int at)
        {
            return world.CreatureObjects[at].CollisionBase;
        }

        private SpellEffects Helpers
        {
            get => deeds.Invoke().Effects;
        }
        #endregion
        #region Damage rolls
        public int Roll(Dice dice)
        {
            return fight.Damage.Roll(dice);
        }
        #endregion
        #region Tiring
        public Dice Tire(int member, Dice dice)
        {
            return fight.Damage.Tire(member, dice);
        }
        #endregion
        #region Spell effects
        public int Focus(int mon, int value)
        {
            return deeds.Invoke().Spells.Focus(mon, value);
        }

        public void SpellDamage(int target, int amount, int caster, int at, int reach, int fullReach, int sound, int resistance)
        {
            this.Helpers.Strike(target, amount, caster, this.Place(at), reach, fullReach, sound, resistance);
        }

        public void SpellAffliction(int target, int affliction, int ms, int caster, int at, int reach, int fullReach, int resistance)
        {
            this.Helpers.Affliction(target, affliction, ms, caster, this.Place(at), reach, fullReach, resistance);
        }

        public void Poison(int target, int caster, int strength, int resistance)
        {
            this.Helpers.Poison(target, caster, strength, resistance);
        }

        /// <summary>
        /// The int how becomes a bool, and any nonzero value counts as true. A line is built only
        /// if the petrify took effect. Its place field is 1 when the target's DeathState is 1 and 0
        /// for any other state, so DeathState 2 gives 0.
        /// </summary>
        public bool Petrify(int target, int by, int how)
        {
            FightDeeds spellDeeds = deeds.Invoke();
            bool done = spellDeeds.Spells.Petrify(target, by, how != 0);
            if (done && this.messages is not null)
            {
                int place = this.table[target].DeathState == 1 ? 1 : 0;
                FightReport report = new FightReport(FightLine.Effect, target, by, 0, 0, StoneEffect, place);
                this._line = this.messages.Text.Fight(report).ToArray();
            }
            return done;
        }

        public bool VampireHeal(int mon, int amount)
        {
            // The vampire flag is set only while the Heal call runs and is cleared right after it,
            // before any text is built.
            fight.Flags.VampireHeal = true;
            SpellRules spells = deeds.Invoke().Spells;
            HealLine heal = spells.Heal(mon, amount, false);
            fight.Flags.VampireHeal = false;
            if (heal != HealLine.None && this.messages is not null)
            {
                // Healed is read after Heal has run, so the report carries the state that follows
                // this heal.
                SpellReport report = new SpellReport(SpellLineKind.Heal, (int)heal, mon, spells.Healed);
                this._line = this.messages.Text.Spell(report).ToArray();
            }
            return heal != HealLine.None;
        }

        public void SendLine()
        {
            this.messages?.Send(this._line);
        }

        /// <summary>
        /// Unlike Petrify and VampireHeal, this sends its text at once and leaves _line untouched.
        /// </summary>
        public void NothingLine(int target)
        {
            if (this.messages is not null)
            {
                SpellReport report = new SpellReport(SpellLineKind.Text, NothingText, target, 0);
                this.messages.Send(this.messages.Text.Spell(report));
            }
        }

        public void NpcReacts(int npc, int by, int act, int argument)
        {
            this.deeds.Invoke().Bookkeeping.NpcReacts(npc, by, act, argument);
        }

        public void SetTarget(int mon, int target, int flag)
        {
            this.decisions.SetTarget(mon, target, flag);
        }
        #endregion
        #region Events
        public void Explosion(int kind, Vec3 at)
        {
            this.effects.Invoke().Making.Explosion(kind, at);
        }

        public void Sound(int sound, int kind, Vec3 at)
        {
            // kind is cut to its low byte before it becomes a SoundPlace, so 258 becomes 2; -1
            // goes through as the third argument.
            this.worldSounds.Play(sound, (SoundPlace)(byte)kind, -1, at);
        }
        #endregion
    }
    #endregion
}
