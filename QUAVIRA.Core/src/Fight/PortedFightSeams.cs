/*
 * Answers the fight module's seam calls by splitting them between an inner world seam and the
 * fight deeds. Sounds, animation notices, effects, treasure and ground go to the inner seam.
 * Weapons, traits, NPC bookkeeping, theft, spells and party sheets go to the deeds. The deeds are
 * fetched through a delegate on every access rather than stored, so the seams and the deeds can be
 * built in either order. Several int flags from the interface become booleans, where any nonzero
 * value means true, before they reach deed code.
 */
using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Physics;

namespace QUAVIRA.Core.Fight;

/// <summary>What the fight module needs from the imported rules.</summary>
public sealed class PortedFightSeams : IFightSeams, IFightWorldSeams
{
    private readonly IFightWorldSeams _inner;
    /// <summary>
    /// Invoked on each use and never cached.
    /// </summary>
    private readonly Func<FightDeeds> _deedsOf;

    /// <param name="deedsOf">Resolved at call time — the deeds hold the
    /// fight, and the two are built in either order.</param>
    public PortedFightSeams(IFightWorldSeams inner, Func<FightDeeds> deedsOf)
    {
        _inner = inner;
        _deedsOf = deedsOf;
    }

    /// <summary>
    /// Each access calls the delegate again, so the next call sees deeds that were replaced after
    /// construction.
    /// </summary>
    private FightDeeds Deeds => _deedsOf();

    public QUAVIRA.Core.Creatures.IAnimationSets? Animations => _inner.Animations;
    public void SceneAnimationTold(WorldObject o, short sequence)
        => _inner.SceneAnimationTold(o, sequence);

    public int CreatureSound(int mon, int kind) => _inner.CreatureSound(mon, kind);
    public void Sound(int sound, int mon) => _inner.Sound(sound, mon);

    public ICombatLog Log => _inner.Log;

    /// <summary>
    /// Returns Weapons.MemberWeapon's result for this member, target and slot unchanged.
    /// </summary>
    public int MemberWeaponUnfit(int member, int target, int slot)
        => Deeds.Weapons.MemberWeapon(member, target, slot);
    public void MemberReadyWeapons(int member, int target) => Deeds.Weapons.ReadyMember(member, target);
    public int CreatureWeaponUnfit(int mon, int target, int item)
        => Deeds.Weapons.CreatureWeapon(mon, target, item);
    public void CreatureReadyWeapons(int mon, int target)
        => Deeds.Weapons.ReadyCreature(mon, target);

    /// <summary>
    /// Trait queries are answered by the deeds' character sheet.
    /// </summary>
    public ITraitQueries? Traits => Deeds.Sheet;

    public void NpcReacts(int npc, int by, int act, int argument)
        => Deeds.Bookkeeping.NpcReacts(npc, by, act, argument);

    /// <summary>
    /// Looks the member up by index in the deeds' party and passes that entry to the static sheet
    /// helper.
    /// </summary>
    public int ClassLevel(int member, int cls)
        => CharacterSheet.ClassLevel(Deeds.Party[member], cls);

    public bool WeaponReaches(int attacker, int defender, int weapon)
        => Deeds.Weapons.Reaches(attacker, defender, weapon);

    public int Encumbrance(int member) => CharacterSheet.Encumbrance(Deeds.Party[member]);
    public void RevealFromShadow(int mon, int by) => Deeds.Theft.Reveal(mon, by);
    public void BreakItem(int member, int slot) => _inner.BreakItem(member, slot);
    public void StateTold(int mon) => _inner.StateTold(mon);
    public void SkillTold(int member, int skill) => _inner.SkillTold(member, skill);
    public void Splatter(int member, int amount) => _inner.Splatter(member, amount);
    public void CombatEffect(int attacker, int victim, int effect, int argument)
        => _inner.CombatEffect(attacker, victim, effect, argument);

    /// <summary>
    /// Any nonzero a or b becomes true. Example: a = 2, b = 0 reaches Dismount as true, false.
    /// </summary>
    public void Dismount(int rider, int mount, int a, int b)
        => Deeds.Bookkeeping.Dismount(rider, mount, a != 0, b != 0);

    public void LatchTold(int member) => _inner.LatchTold(member);
    public void ScoreTold(int member) => _inner.ScoreTold(member);
    public void QuestKill(int victim) => Deeds.Bookkeeping.QuestKill(victim);
    /// <summary>
    /// Kill credit for powers is handled by the spell deeds, not the bookkeeping.
    /// </summary>
    public void PowerKill(int killer, int victim) => Deeds.Spells.PowerKill(killer, victim);
    public void DropTreasure(int treasure, int mon) => _inner.DropTreasure(treasure, mon);

    public void NpcLeavesAll(int mon) => Deeds.Bookkeeping.NpcLeavesAll(mon);

    public IGround? Ground => _inner.Ground;

    public void MemberWoundSound(int member, int hurt) => _inner.MemberWoundSound(member, hurt);
    public int PlayerIndex(int player) => _inner.PlayerIndex(player);

    /// <summary>
    /// Healing through this seam always passes show: false.
    /// </summary>
    public void Heal(int mon, int amount) => Deeds.Spells.Heal(mon, amount, show: false);

    /// <summary>
    /// The duration in milliseconds is passed through unscaled.
    /// </summary>
    public void Disable(int mon, int ms) => Deeds.Spells.Disable(mon, ms);

    /// <summary>
    /// A nonzero how becomes true; the bool result from Petrify is returned as is.
    /// </summary>
    public bool Petrify(int mon, int by, int how) => Deeds.Spells.Petrify(mon, by, how != 0);

    public void DrainMana(int mon, int percent) => Deeds.Spells.DrainMana(mon, percent);

    /// <summary>
    /// The pair of slay lines from Spells.Slay is returned unchanged; how is turned into a bool in
    /// the same way.
    /// </summary>
    public (SlayLine Target, SlayLine Caster) Slay(int mon, int by, int how)
        => Deeds.Spells.Slay(mon, by, how != 0);

    public void RegrowItem(int mon) => _inner.RegrowItem(mon);
}
