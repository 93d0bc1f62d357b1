/*
 * Serves as the single seam object handed to both member and creature turn logic, joining the
 * fight systems to the world layer. Fight-specific actions such as blows, bites, damage, air,
 * spells, weapons, theft and item use go to the current Fight or FightDeeds. All remaining calls
 * are forwarded unchanged to the inner world seams. The fight and its deeds are looked up through
 * the delegates on every call, so a fight that is swapped or cleared takes effect at once.
 */
using System;
using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.Items;
using QUAVIRA.Core.Walking;

namespace QUAVIRA.Core.Fight;

/// <summary>Wires a FightRules' injected seams — both turn decks' member seams
/// and the level loader's world seams — to Fight.c behaviour. Passthroughs
/// delegate to the inner world seams; the overrides below fire the moment a
/// member's scripted action completes (FightRules starts blows, timed Hurt
/// damage runs).</summary>
public sealed class FightTurnSeams : IMemberTurnSeams, ICreatureTurnSeams, ICreatureWorldSeams, IMemberWorldSeams
{
    /// <summary>
    /// Receives every call that is not tied to a fight, such as walking, sight, networking, orders
    /// and NPC reactions.
    /// </summary>
    IMemberWorldSeams inner;
    /// <summary>
    /// Called again on each fight-bound seam call; when it returns null, those calls throw a
    /// NullReferenceException because of the null-forgiving access.
    /// </summary>
    Func<Fight?> fightOf;
    Func<FightDeeds?> deedsOf;

    /// <summary>
    /// Hurt passes these for the attacker and the damage kind, so timed damage has no source
    /// creature.
    /// </summary>
    const int NoAttacker = -1, NoKind = -1;

    // @origin CREATURE.H:530 ClearEnchantment(index): the fight's removal record
    public void RemoveEnchant(int mon, int index) => Deeds!.Enchantments.Remove(mon, index);

    public FightTurnSeams(IMemberWorldSeams inner, Func<Fight?> fightOf, Func<FightDeeds?> deedsOf)
    {
        this.inner = inner;
        this.fightOf = fightOf;
        this.deedsOf = deedsOf;
    }

    Fight? Wired => fightOf();
    FightDeeds? Deeds => deedsOf();

    public void Animate(int mon, int ticks) => Wired!.Animation.Animate(mon, ticks);
    /// <summary>
    /// Routes the scripted fight action into StartBlow, which decides between a melee blow, a throw
    /// and a shot.
    /// </summary>
    public void Fight(int mon, int target) => Wired!.Rules.StartBlow(mon, target);

    public void Bite(int member, int target) => Wired!.Rules.StartBite(member, target);
    public void Hurt(int member, int amount, int sound) => Wired!.Damage.Hurt(member, amount, NoAttacker, sound, NoKind);

    /// <summary>
    /// Unpacks the turn frame into game time, the crush tick and the phase multiplier that timed
    /// harm needs.
    /// </summary>
    public void TimedDamage(int mon, in TurnFrame frame) =>
        Wired!.TurnHarm.Timed(mon, frame.GameMs, frame.Walk.CrushTick, frame.PhaseMultiplier);

    public void Drown(int mon) => Wired!.TurnHarm.Drown(mon);
    public bool SensePhysics(int sub) => inner.SensePhysics(sub);
    public WalkMove? Walk(int mon, int sub, bool headChanged) => inner.Walk(mon, sub, headChanged);
    public bool CanSee(int mon, int target) => inner.CanSee(mon, target);
    public (int Mode, int Animation) Move(WalkMove move) => inner.Move(move);
    public void NetState(int mon) => inner.NetState(mon);
    public void NetAfflictions(int mon) => inner.NetAfflictions(mon);
    public void NetFade(int mon) => inner.NetFade(mon);
    public void NetPush() => inner.NetPush();
    public int DyingAnimation(int mon) => inner.DyingAnimation(mon);
    public void Eyes(int mon, int frame) => inner.Eyes(mon, frame);
    public void Shadow(int mon) => inner.Shadow(mon);
    public void VanishRemove(int mon) => inner.VanishRemove(mon);
    /// <summary>
    /// Air is handled by the fight deeds rather than the inner seams, so air refresh and use depend
    /// on a deeds object being present.
    /// </summary>
    public void RefreshAir(int mon) => Deeds!.Air.Refresh(mon);
    public void UseAir(int mon, int amount) => Deeds!.Air.Use(mon, amount);
    public void Bubbles(int mon) => inner.Bubbles(mon);
    public void PushedObjects() => inner.PushedObjects();
    public void MountFollows(int mon, int mount) => inner.MountFollows(mon, mount);
    public void PathDropped(int mon) => inner.PathDropped(mon);
    public bool NpcSees(int mon, int leader) => inner.NpcSees(mon, leader);
    public void NpcGreets(int mon, int leader) => inner.NpcGreets(mon, leader);
    public IItemSpellIndex ItemSpells => Deeds!.Spells;
    public int TestForSummoning(int mon, int spell) => Deeds!.Spells.TestForSummoning(mon, spell);
    public int ChooseSpell(int mon) => Deeds!.Casting.ChooseSpell(mon);
    /// <summary>
    /// A creature readying its weapons for a target goes through the deeds weapon handler.
    /// </summary>
    public void EquipWeapon(int mon, int target) => Deeds!.Weapons.ReadyCreature(mon, target);
    public void Land(int mon) => inner.Land(mon);
    public void CastSpell(int mon, int target) => Deeds!.Casting.StartSpell(mon, target);
    public void Steal(int mon, int target) => Deeds!.Theft.StartTheft(mon, target);
    public void ReQuiver(int member) => Deeds!.Weapons.ReQuiver(member);

    public void CharacterUpkeep(int member) => inner.CharacterUpkeep(member);
    public void LatchTold(int member) => inner.LatchTold(member);
    public bool March(int member) => inner.March(member);
    public void ExecuteOrders(int member) => inner.ExecuteOrders(member);
    public void FollowOrders(int member) => inner.FollowOrders(member);
    public WalkMove? WalkOrdered(int member, int sub, bool headChanged) => inner.WalkOrdered(member, sub, headChanged);
    public int PlayerIndex(int member) => inner.PlayerIndex(member);
    public bool ActionInvalid(int member) => inner.ActionInvalid(member);
    /// <summary>
    /// Use and SpecialDeed share the deeds Use handler.
    /// </summary>
    public void Use(int member, int target) => Deeds!.Use.Use(member, target);
    public void Hide(int member) => Deeds!.Theft.Hide(member);
    public void SpecialDeed(int member, int target, int argument) => Deeds!.Use.SpecialDeed(member, target, argument);
    public void DeedTold(int member, DeedAck ack) => inner.DeedTold(member, ack);
    public void ReadyIdle(int member) => inner.ReadyIdle(member);
    public void OrdersCleared(int member) => inner.OrdersCleared(member);
    public void DragProp(int member, int prop) => inner.DragProp(member, prop);
    public void NpcsNotice(int member) => inner.NpcsNotice(member);
    public void HoldTrigger(int member) => inner.HoldTrigger(member);
    public int MoveOrdered(WalkMove move) => inner.MoveOrdered(move);
}
