/*
 * Wraps another set of fight seams and passes every member through to it; WeaponReaches is the
 * only member that adds work. Before forwarding, WeaponReaches stores the attacker, defender and
 * weapon in Blow and then calls blowStarts. The callback therefore already sees Blow set, and both
 * steps happen whether or not the inner seams report that the weapon reaches. Properties such as
 * Animations, Log, Traits and Ground are read from the inner seams on each access. The members of
 * IFightWorldSeams are met by these same forwards to the inner IFightSeams.
 */
using System;

using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.Fight;
using QUAVIRA.Core.Physics;

namespace QUAVIRA.Core.Composition
{
    #region WalkBlowWitness
    /// <summary>
    /// Decorates the walk's fight seams with a blow witness: each weapon reach records
    /// the blow and tells it before the inner seams run the attack.
    /// </summary>
    public sealed class WalkBlowWitness : IFightSeams, IFightWorldSeams
    {
        /// <summary>
        /// Receives every call, with arguments and results passed on unchanged.
        /// </summary>
        private readonly IFightSeams inner;

        /// <summary>
        /// Called once per WeaponReaches, before the inner seams run, with attacker, defender and
        /// weapon in that order.
        /// </summary>
        private readonly Action<int, int, int> blowStarts;
        #region Construction
        public WalkBlowWitness(IFightSeams inner, Action<int, int, int> blowStarts)
        {
            this.inner = inner;
            this.blowStarts = blowStarts;
        }
        #endregion
        #region The blow
        /// <summary>
        /// Null until the first WeaponReaches. After that it keeps the most recent triple, because
        /// nothing here resets it, and this includes reaches that the inner seams reject.
        /// </summary>
        public (int attacker, int defender, int weapon)? Blow { get; private set; }
        #endregion
        #region Deferred
        /// <summary>
        /// Read through on each access, so a change in the inner seams' value shows here too.
        /// </summary>
        public IAnimationSets Animations => this.inner.Animations;
        #endregion
        #region Calls
        /// <summary>
        /// From here to the end every member forwards to the inner seams, and none of them touches
        /// Blow.
        /// </summary>
        public void SceneAnimationTold(WorldObject o, short sequence)
        {
            this.inner.SceneAnimationTold(o, sequence);
        }

        public int CreatureSound(int mon, int kind)
        {
            return this.inner.CreatureSound(mon, kind);
        }

        public void Sound(int sound, int mon)
        {
            this.inner.Sound(sound, mon);
        }

        public ICombatLog Log => this.inner.Log;

        public int MemberWeaponUnfit(int member, int target, int slot)
        {
            return this.inner.MemberWeaponUnfit(member, target, slot);
        }

        public void MemberReadyWeapons(int member, int target)
        {
            this.inner.MemberReadyWeapons(member, target);
        }

        public int CreatureWeaponUnfit(int mon, int target, int item)
        {
            return this.inner.CreatureWeaponUnfit(mon, target, item);
        }

        public void CreatureReadyWeapons(int mon, int target)
        {
            this.inner.CreatureReadyWeapons(mon, target);
        }

        public ITraitQueries Traits => this.inner.Traits;

        public void NpcReacts(int npc, int by, int act, int argument)
        {
            this.inner.NpcReacts(npc, by, act, argument);
        }

        public int ClassLevel(int member, int cls)
        {
            return this.inner.ClassLevel(member, cls);
        }

        /// <summary>
        /// The blow is recorded first, then the callback runs, then the inner check. The returned
        /// bool is the inner result as it is.
        /// </summary>
        public bool WeaponReaches(int attacker, int defender, int weapon)
        {
            Blow = (attacker, defender, weapon);
            blowStarts(attacker, defender, weapon);
            return this.inner.WeaponReaches(attacker, defender, weapon);
        }

        public int Encumbrance(int member)
        {
            return this.inner.Encumbrance(member);
        }

        public void RevealFromShadow(int mon, int by)
        {
            this.inner.RevealFromShadow(mon, by);
        }

        public void BreakItem(int member, int slot)
        {
            this.inner.BreakItem(member, slot);
        }

        public void StateTold(int mon)
        {
            this.inner.StateTold(mon);
        }

        public void SkillTold(int member, int skill)
        {
            this.inner.SkillTold(member, skill);
        }

        public void Splatter(int member, int amount)
        {
            this.inner.Splatter(member, amount);
        }

        public void CombatEffect(int attacker, int victim, int effect, int argument)
        {
            this.inner.CombatEffect(attacker, victim, effect, argument);
        }

        public void Dismount(int rider, int mount, int a, int b)
        {
            this.inner.Dismount(rider, mount, a, b);
        }

        public void LatchTold(int member)
        {
            this.inner.LatchTold(member);
        }

        public void ScoreTold(int member)
        {
            this.inner.ScoreTold(member);
        }

        public void QuestKill(int victim)
        {
            this.inner.QuestKill(victim);
        }

        public void PowerKill(int killer, int victim)
        {
            this.inner.PowerKill(killer, victim);
        }

        public void DropTreasure(int treasure, int mon)
        {
            this.inner.DropTreasure(treasure, mon);
        }

        public void NpcLeavesAll(int mon)
        {
            this.inner.NpcLeavesAll(mon);
        }

        public IGround Ground => this.inner.Ground;

        public void MemberWoundSound(int member, int hurt)
        {
            this.inner.MemberWoundSound(member, hurt);
        }

        public int PlayerIndex(int player)
        {
            return this.inner.PlayerIndex(player);
        }

        public void Heal(int mon, int amount)
        {
            this.inner.Heal(mon, amount);
        }

        public void Disable(int mon, int ms)
        {
            this.inner.Disable(mon, ms);
        }

        /// <summary>
        /// how stays an int here; any reading of it belongs to the inner seams.
        /// </summary>
        public bool Petrify(int mon, int by, int how)
        {
            return this.inner.Petrify(mon, by, how);
        }

        public void DrainMana(int mon, int percent)
        {
            this.inner.DrainMana(mon, percent);
        }

        /// <summary>
        /// The pair of slay lines comes back from the inner seams untouched.
        /// </summary>
        public (SlayLine Target, SlayLine Caster) Slay(int mon, int by, int how)
        {
            return this.inner.Slay(mon, by, how);
        }

        public void RegrowItem(int mon)
        {
            this.inner.RegrowItem(mon);
        }
        #endregion
    }
    #endregion
}
