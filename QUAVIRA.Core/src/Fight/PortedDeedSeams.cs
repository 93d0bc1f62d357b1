/*
 * Serves deed code through two seam interfaces by passing most calls unchanged to an inner world
 * seam, while three kinds of call go to local objects instead. Item removal goes to the inventory
 * when one was supplied and otherwise to the inner seam's ItemGone. Enchantment removal goes to
 * the enchantment table, and spell casting goes to the cast queue. The only state is the four
 * references fixed at construction, so the class adds no call order of its own beyond what its
 * targets need.
 */
using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Items;

namespace QUAVIRA.Core.Fight;

/// <summary>What the deed lands need from the imported rules.</summary>
public sealed class PortedDeedSeams : IFightDeedSeams, IFightDeedWorldSeams
{
    /// <summary>
    /// Receives every call that is not routed to the cast queue, the enchantment table or the
    /// inventory.
    /// </summary>
    private readonly IFightDeedWorldSeams _inner;
    private readonly CastSpellQueue _cast;
    private readonly Enchantments _enchantments;
    /// <summary>
    /// Optional; when it is null, ItemGone falls back to the inner seam.
    /// </summary>
    private readonly Inventory? _inventory;

    public PortedDeedSeams(IFightDeedWorldSeams inner, CastSpellQueue cast,
        Enchantments enchantments, Inventory? inventory = null)
    {
        _inner = inner;
        _cast = cast;
        _enchantments = enchantments;
        _inventory = inventory;
    }

    public QUAVIRA.Core.Creatures.IAnimationSets? Animations => _inner.Animations;

    public void WeaponSwapped(int mon, int item) => _inner.WeaponSwapped(mon, item);
    public void QuiverTold(int member) => _inner.QuiverTold(member);
    public void QuestFlagTold(int member, int flag) => _inner.QuestFlagTold(member, flag);
    public void SpiritDiesForGood(int mon) => _inner.SpiritDiesForGood(mon);
    public void NpcMessagesDropped(int npc) => _inner.NpcMessagesDropped(npc);
    public void NpcSaysGoodbye(int npc, int member) => _inner.NpcSaysGoodbye(npc, member);
    public void NpcAlone(int npc) => _inner.NpcAlone(npc);
    public void RidingInconsistent(RidingFault fault) => _inner.RidingInconsistent(fault);

    public bool SplitLanding(int mount, int rider, int kind, float room, float rise)
        => _inner.SplitLanding(mount, rider, kind, room, rise);

    public void DismountRefusedSound() => _inner.DismountRefusedSound();
    public void RemoveFromMount(int rider, int mount) => _inner.RemoveFromMount(rider, mount);
    public float ModelHeight(int mon) => _inner.ModelHeight(mon);
    public void MountStackTold(int mount) => _inner.MountStackTold(mount);
    public void DismountTold(int rider, int mount, int index) => _inner.DismountTold(rider, mount, index);

    public ICombatLog Log => _inner.Log;

    /// <summary>
    /// The choice is made on each call, so an inventory passed at construction takes every removal.
    /// Example: with an inventory, ItemGone(2, 7) calls Remove(2, 7) and the inner seam never hears
    /// of it.
    /// </summary>
    public void ItemGone(int member, int slot)
    {
        if (_inventory is not null) _inventory.Remove(member, slot);
        else _inner.ItemGone(member, slot);
    }

    public void GiveItem(int member, int kind, int how, InventoryItem item)
        => _inner.GiveItem(member, kind, how, item);

    public int NpcPrice(int npc, int kind) => _inner.NpcPrice(npc, kind);

    public void Fade(int mon, int direction, int level, int target, int period)
        => _inner.Fade(mon, direction, level, target, period);

    /// <summary>
    /// Goes straight to the enchantment table by creature and index, not through the inner seam.
    /// </summary>
    public void RemoveEnchant(int mon, int index) => _enchantments.Remove(mon, index);

    public void SpellNotFound(int id) => _inner.SpellNotFound(id);
    public void ArrowsDropped(int mon) => _inner.ArrowsDropped(mon);
    public int SpellAnimation(int mon, int sequence) => _inner.SpellAnimation(mon, sequence);

    /// <summary>
    /// The cast queue gets spell, caster and target in the same order they arrive here.
    /// </summary>
    public void CastSpell(int spell, int caster, int target) => _cast.Cast(spell, caster, target);

    public void PickLock(int mon, int target, int power)
        => _inner.PickLock(mon, target, power);

    public SmashProp PropAt(int slot) => _inner.PropAt(slot);
    public void SmashSound(int sound, int target, Vec3 at) => _inner.SmashSound(sound, target, at);
    public void CrateEffect(int effect, Vec3 from, Vec3 at)
        => _inner.CrateEffect(effect, from, at);
    public void PropRemoved(int slot) => _inner.PropRemoved(slot);
    public int LoadProp(int slot, int replacement) => _inner.LoadProp(slot, replacement);
    public void PropTold(int slot) => _inner.PropTold(slot);
    public void CrateTreasure(int attacker, int target, int spell)
        => _inner.CrateTreasure(attacker, target, spell);
    public int CastAnimation(int mon, int spell) => _inner.CastAnimation(mon, spell);
    public void FindAllyTarget(int mon, int range, int spellId)
        => _inner.FindAllyTarget(mon, range, spellId);
    public int LineHit(int mon, Vec3 from, Vec3 to)
        => _inner.LineHit(mon, from, to);
}
