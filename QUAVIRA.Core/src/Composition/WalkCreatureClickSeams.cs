/*
 * Adapts the ready-panel click handling onto the party, its orders, spells, deed requests and the
 * click world. Queries read the click world's controls, mind bits, reply locks, trade list and
 * spell facts, or the party's items, with no copy kept here. Commands go to orders, creature
 * decisions, spell orders or deed requests; where a deed needs the member's flag word it is read
 * from the party at call time, and 0 is used when the member is missing. The only state this class
 * changes is the top mind bit and, in ReadyWeapon, several control fields and the panel flags.
 */
using QUAVIRA.Core.Events;
using QUAVIRA.Core.Fight;
using QUAVIRA.Core.Items;
using QUAVIRA.Core.PartyMovement;

namespace QUAVIRA.Core.Composition;

/// <summary>The ready-panel clicks' seams over the party, its orders and the click world: the controls'
/// modes, the per-NPC turn-on bits, the items in hand, the reply locks, the trade list, and the
/// deeds a click gives.</summary>
public sealed class WalkCreatureClickSeams : ICreatureClickSeams
{
    /// <summary>
    /// Only the top bit of an NPC kind's mind word is read or set here; TurnOn ORs it in, so the
    /// word's other bits are kept.
    /// </summary>
    private const uint TurnedOnBit = 0x8000_0000u;
    private const int NoItem = -1;
    private const int NoShopItem = -1;
    private const int CannotLine = 31;

    private readonly PartyMotion _motion;
    private readonly QUAVIRA.Core.Characters.Party _party;
    private readonly QUAVIRA.Core.Creatures.CreatureDecisions _decisions;
    private readonly PartyOrders _orders;
    private readonly SpellOrder _spells;
    private readonly DeedRequests _deeds;
    private readonly ClickWorld _world;

    public WalkCreatureClickSeams(PartyMotion motion, QUAVIRA.Core.Characters.Party party,
        QUAVIRA.Core.Creatures.CreatureDecisions decisions, PartyOrders orders, SpellOrder spells,
        DeedRequests deeds, ClickWorld world)
    {
        _motion = motion;
        _party = party;
        _decisions = decisions;
        _orders = orders;
        _spells = spells;
        _deeds = deeds;
        _world = world;
    }

    public int ReadyMode(int member) => _world.Controls.Modes[member];
    public int ReadyTarget(int member) => _world.Controls.Targets[member];
    public int ReadyData(int member) => _world.Controls.Data[member];
    public int SpecialMode(int member) => _world.Controls.SpecialOperations[member];
    public int SafeMode => _world.SafeMode();
    public bool SafeModeOverride => _world.Controls.SafeModeOverride;
    /// <summary>
    /// Kind 0, negative kinds and kinds past the end of the mind-bit array all read as off, so no
    /// kind can index out of range here.
    /// </summary>
    public bool TurnedOn(int npcKind) =>
        npcKind > 0 && npcKind < _world.MindBits.Length && (_world.MindBits[npcKind] & TurnedOnBit) != 0;
    /// <summary>
    /// The same bounds as TurnedOn apply, and an out-of-range kind is ignored without any error.
    /// </summary>
    public void TurnOn(int npcKind)
    {
        if (npcKind > 0 && npcKind < _world.MindBits.Length)
            _world.MindBits[npcKind] |= TurnedOnBit;
    }
    /// <summary>
    /// A missing member or an empty slot gives (0, 0); otherwise the item's id and spell are
    /// returned, each cast to int.
    /// </summary>
    public (int, int) ItemInSlot(int member, int slot)
    {
        InventoryItem? item = _party[member]?.ItemAt(slot);
        return item is null ? (0, 0) : ((int)item.Id, (int)item.Spell);
    }
    /// <summary>
    /// A missing member gives 0 through the null fallback, so it counts as not speaking.
    /// </summary>
    public bool Speaks(int member) => (_party[member]?.WisdomTest ?? 0) != 0;
    /// <summary>
    /// The NPC from the lock is returned whether or not it is waiting, so callers should check the
    /// flag first.
    /// </summary>
    public (bool, int) Reply(int member)
    {
        var lock_ = _world.Npcs.Messages.Replies[member];
        return (lock_.Waiting != 0, lock_.Npc);
    }
    public bool WorksOnTheDead(int spell) => _world.Spells.WorksOnTheDead(spell);
    public int PickedShopItem => _world.Npcs.TradeList.Picked;
    public int TradeByte(int member) => _world.Npcs.TradeList.ListKind(member);
    public int SpellClass(int spell) => _world.Spells.GoodBadMagic(spell);
    public IItemSpellIndex ItemSpells => _world.Spells;

    /// <summary>Clear next player target.</summary>
    public void ClearTarget() => _world.Simulation.ClearTarget();
    public void OrderMount(int member, uint target) => _orders.GiveMount(member, target);
    public void SayCannot(int member, int creature)
    {
        // If the name lookup is unset, an empty name is passed; if the talk hook is unset, nothing
        // is said.
        _world.MemberTalk?.Invoke(member, CannotLine, _world.Name?.Invoke(creature) ?? "");
    }
    /// <summary>
    /// The sound service is fetched at each call, and if it returns null no sound plays.
    /// </summary>
    public void Refuse() => _world.Sounds()?.Play(22);
    /// <summary>Abort this member's reply lock.</summary>
    public void AbortReply(int member) => _world.Npcs.Messages.AbortReply(member);
    public void SetTarget(int member, int target) => _decisions.SetTarget(member, target, 0);
    /// <summary>
    /// The flag word comes from the member's SpellDeedFlags; Fight uses DeedFlags, and Special and
    /// Bite use SpecialDeedFlags.
    /// </summary>
    public void Cast(int member, int target, int spell) => _spells.Give(member, target, spell, _party[member]?.SpellDeedFlags ?? 0);
    public void UseItem(int member, int target, int slot) => _deeds.UseItem(member, target, slot);
    public void Fight(int member, int target) => _deeds.Fight(member, target, _party[member]?.DeedFlags ?? 0);
    public void OrderLatchBody(int member, uint target) => _orders.GiveLatchBody(member, target);
    public void OrderGive(int member, uint target, int slot) => _orders.GiveItem(member, target, slot);
    public void Talk(int member, int target) => _world.Npcs.SendTalk(member, _world.Lexicon, target);
    public void Steal(int member, int target) => _deeds.Steal(member, target);
    public void Trade(int member, int npc, int tradeByte, int item) => _world.Npcs.TradeEntry(member, npc, tradeByte, item);
    public void Special(int member, int target, int kind) => _deeds.Special(member, target, kind, _party[member]?.SpecialDeedFlags ?? 0);
    public void Bite(int member, int target) => _deeds.Bite(member, target, _party[member]?.SpecialDeedFlags ?? 0);
    public void Hide(int member) => _deeds.Hide(member);

    /// <summary>ready-weapon: forget the drawn item, pin mode 21 flagged 1 (the weapon pick),
    /// mark the panel dirty, and clear it.</summary>
    public void ReadyWeapon(int member)
    {
        _world.Controls.Data[member] = NoItem;
        _world.Controls.SetReadyMode(member, 21, 0, 1);
        // PanelDirty is set per member on party motion, while PanelClear is one switch on the
        // controls that all members share.
        _motion.PanelDirty[member] = true;
        _world.Controls.PanelClear = 1;
    }
}
