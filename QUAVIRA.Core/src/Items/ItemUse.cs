using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.Fight;
using QUAVIRA.Core.Physics;

namespace QUAVIRA.Core.Items;

/// <summary>
/// Using an inventory item: the effect an item performs when invoked, the list of slots a member may use, and the
/// per-tick effects of disease and of worn items.
/// </summary>
public sealed class ItemUse
{
    private readonly IReadOnlyList<ItemKind> _kinds;
    private readonly IReadOnlyList<SpellPlace> _spells;
    private readonly Func<int, int> _itemSpell;
    private readonly Equipment _equipment;
    private readonly CreatureTable _table;
    private readonly IReadOnlyList<PartyMember> _party;
    private readonly GameRandom _random;
    private readonly IItemNoticeSeams _notices;
    private readonly IItemUseSeams _seams;

    /// <summary>Bit 16 of <see cref="QUAVIRA.Core.Fight.InventoryItem.Flags"/>: the item has been used.</summary>
    public const byte Invoked = 16;

    /// <summary>Invoke kind: raise an ability by one (to the 24 cap).</summary>
    public const byte TeachesAbility = 1;

    /// <summary>Invoke kind: raise a skill by 100 points.</summary>
    public const byte TeachesSkill = 2;

    /// <summary>Invoke kind: give a character a trait.</summary>
    public const byte GivesTrait = 3;

    /// <summary>Invoke kind: teach a character a spell.</summary>
    public const byte TeachesSpell = 4;

    private const int AbilityCap = 24;
    private const int SkillLevelCap = 12;
    private const int SkillStep = 100;
    private const int Traits = 66;
    private const int SpellIds = 105;
    private const int AbilityCount = 8;
    private const int Skills = 33;
    private const short LeastMana = 20;
    private const short ManaStep = 10;
    private const short Potion = 9;
    private const int DrainPeriod = 360;

    /// <summary>Hands the item kind catalogue, the spell table, the spell-of-item lookup, the equipment rules, the live member table, the party, the random source and the seams.</summary>
    public ItemUse(IReadOnlyList<ItemKind> kinds, IReadOnlyList<SpellPlace> spells, Func<int, int> itemSpell, Equipment equipment, CreatureTable table, IReadOnlyList<PartyMember> party, GameRandom random, IItemNoticeSeams notices, IItemUseSeams seams)
    {
        _kinds = kinds;
        _spells = spells;
        _itemSpell = itemSpell;
        _equipment = equipment;
        _table = table;
        _party = party;
        _random = random;
        _notices = notices;
        _seams = seams;
    }

    /// <summary>
    /// The slots a member may use.
    /// </summary>
    /// <remarks>
    /// Mode 1 is every occupied stock slot (0-55) in order. Mode 0 is the occupied slots 75-77 first, then usable
    /// stock of category 0 or 9 with a use kind, then usable stock of other categories with a use kind, then usable
    /// stock with a spell and no use kind, and last the usable worn slots (60-77 bar 75-77) with a spell or a use kind.
    /// An item the equipment rules restrict is passed over. Any other mode gives an empty list.
    /// </remarks>
    public List<int> UseList(PartyMember member, int mode)
    {
        // An item is usable when the equipment rules report a restriction below 1 for this member.
        bool Usable(int s, int id) => _equipment.Restricted(member, id) < 1;
        List<int> list = [];
        InventoryItem[] items = member.Items;
        if (mode == 1)
        {
            // Mode 1 lists every occupied stock slot 0-55 without the restriction test.
            for (int index = 0; index < 56; index++)
            if (items[index].Id != 0)
            list.Add(index);
            return list;
        }
        if (mode != 0)
        return list;
        // Slots 75-77 come first and skip the restriction test.
        for (int index = 75; index <= 77; index++)
        if (items[index].Id != 0)
        list.Add(index);
        for (int index = 0; index < 56; index++)
        {
            short id = items[index].Id;
            // Usable stock of category 0 or 9 comes ahead of other categories, so the next pass
            // takes the complement.
            if (id != 0 && _kinds[id].Category is 0 or Potion && _kinds[id].UseKind > 0 && Usable(index, id))
            list.Add(index);
        }

        for (int index = 0; index < 56; index++)
        {
            short id = items[index].Id;
            if (id != 0 && _kinds[id].Category is not (0 or Potion) && _kinds[id].UseKind > 0 && Usable(index, id))
            list.Add(index);
        }

        for (int index = 0; index < 56; index++)
        {
            short id = items[index].Id;
            // This pass takes only items with no use kind, so an item with both a use kind and a
            // spell was already listed and no slot appears twice.
            if (id != 0 && items[index].Spell > 0 && _kinds[id].UseKind == 0 && Usable(index, id))
            list.Add(index);
        }

        // Worn slots 75-77 are skipped here because the first pass listed them.
        for (int index = 60; index < 78; index++)
        {
            short id = items[index].Id;
            if (index is >= 75 and <= 77)
            continue;
            if (id != 0 && (items[index].Spell > 0 || _kinds[id].UseKind > 0) && Usable(index, id))
            list.Add(index);
        }

        return list;
    }

    /// <summary>
    /// One tick for a member: while diseased, at random minutes an ability drops by one and the hit point cap by one
    /// to three; worn items regenerate hit points every third tick, and a cursed draining item takes a hit point at its
    /// period, killing at one. Returns bit 0 when the sheet changed, bit 1 when a curse struck.
    /// </summary>
    public int WornTick(int memberNumber, int tick, uint worldSeconds)
    {
        PartyMember record = _party[memberNumber];
        Creature creature = _table[memberNumber];
        int flags = 0;
        // Whole minutes of world time; e.g. 7260 seconds is minute 121.
        int minute = (int)(worldSeconds / 60u);
        if (creature.Afflictions[Affliction.Diseased] != 0)
        {
            // Each check compares against a fresh draw every tick, so the strike falls on a random
            // minute. The ability check and the hit point check draw independently.
            if (minute % DrainPeriod == _random.Next(DrainPeriod))
            {
                int which = _random.Next(AbilityCount);
                // An ability never drops below 1.
                if (record.Abilities[which] > 1)
                {
                    _seams.CurseLine(memberNumber, CurseLine.AbilityLost, which);
                    record.Abilities[which]--;
                    // The creature copy is refreshed after the decrement, so it gets the lowered
                    // value.
                    _seams.CopyAbilityToCreature(memberNumber, which, record.Abilities[which]);
                    flags = 1;
                }
            }

            if (minute % DrainPeriod == _random.Next(DrainPeriod) && record.MaxHitPoints > 1)
            {
                int drop = _random.Next(3) + 1;
                // The drop is clamped so the cap stays at least 1; e.g. a cap of 3 and a roll of 3
                // drop only 2.
                if (record.MaxHitPoints - drop < 1)
                drop = record.MaxHitPoints - 1;
                _seams.CurseLine(memberNumber, drop == 1 ? CurseLine.LifeLostOne : CurseLine.LifeLost, drop);
                short cap = (short)(record.MaxHitPoints - drop);
                record.MaxHitPoints = cap < 1 ? (short)1 : cap;
                // Current hit points fall by the same amount but are kept at least 1, so disease
                // never kills.
                short hp = (short)(creature.MemberHitPoints - drop);
                creature.MemberHitPoints = hp < 1 ? (short)1 : hp;
                creature.MaxHitPoints = record.MaxHitPoints;
                creature.HitPoints = creature.MemberHitPoints;
                flags |= 1;
            }

            // The sheet is told only when disease changed something; regeneration and curse
            // changes below do not trigger it.
            if (flags != 0)
            _seams.TellSheet(memberNumber);
        }

        for (int index = 60; index < 78; index++)
        {
            InventoryItem slot = record.Items[index];
            if (slot.Id == 0)
            continue;
            // Regeneration applies only on every third tick and not while trait 43 is usable. It
            // is capped at the record's hit point cap.
            if (slot.Regeneration > 0 && !_seams.Traits.TraitUsable(memberNumber, 43) && tick % 3 == 0)
            {
                short hp = (short)(creature.MemberHitPoints + slot.Regeneration);
                creature.MemberHitPoints = hp > record.MaxHitPoints ? record.MaxHitPoints : hp;
                creature.HitPoints = creature.MemberHitPoints;
                flags |= 1;
            }

            ItemKind kind = _kinds[slot.Id];
            // Only a worn item with flag bit 2 and a draining curse (effect 1) acts. The period
            // must be at least 1, which also keeps the modulo off zero.
            if ((slot.Flags & 2) != 0 && kind.Cursed == 1 && kind.CurseEffect == 1 && kind.CurseTicks >= 1 && tick % kind.CurseTicks == 0)
            {
                // Above 1 hit point the curse drains one point. At 1 it calls the kill hook
                // instead, and the killed line is told only if the member left the alive state.
                if (creature.HitPoints > 1)
                {
                    creature.HitPoints--;
                    creature.MemberHitPoints = creature.HitPoints;
                    _seams.CurseLine(memberNumber, CurseLine.Drained, index);
                }
                else
                {
                    creature.HitPoints = 1;
                    _seams.CurseKills(memberNumber);
                    if (creature.DeathState != DeathStates.Alive)
                    _seams.CurseLine(memberNumber, CurseLine.Killed, index);
                }
                // Bit 1 reports the curse even when the kill hook left the member alive.
                flags |= 3;
            }
        }

        return flags;
    }

    /// <summary>
    /// Uses one stock slot: an already used item fails; otherwise the kind's teaching applies (ability, skill, trait
    /// or spell), the item is marked used and, when the kind is consumed, removed.
    /// </summary>
    public void Invoke(PartyMember member, int slot, bool statusScreen)
    {
        InventoryItem stock = member.Items[slot];
        short kind = stock.Id;
        if (kind == 0)
        return;
        // A used item fails before any teaching, so an item teaches at most once while its used
        // bit stays set.
        if ((stock.Flags & Invoked) != 0)
        {
            _notices.Notice(ItemNotice.Failed);
            return;
        }

        ItemKind item = _kinds[kind];
        byte parameter = item.InvokeParameter;
        bool learned = false;
        int placeIndex = 0;
        int school = 0;
        bool skillNewlyTaught = false;
        switch (item.InvokeKind)
        {
            case TeachesAbility:
            // The parameter indexes one of the 8 abilities; an ability at the cap of 24 gets
            // nothing.
            if (parameter < AbilityCount && member.Abilities[parameter] < AbilityCap)
            {
                member.Abilities[parameter]++;
                learned = true;
            }

            break;
            case TeachesSkill:
            if (parameter > 0 && parameter < Skills && member.BaseSkillLevel(parameter) < SkillLevelCap)
            {
                // Records whether the skill already had points before this raise.
                skillNewlyTaught = member.SkillPoints[parameter] > 0;
                // e.g. 150 points become 250.
                member.SkillPoints[parameter] += SkillStep;
                learned = true;
            }

            break;
            case GivesTrait:
            if (parameter < Traits)
            {
                // Trait bits are packed 32 per word; e.g. trait 40 sets bit 8 of word 1.
                member.TraitWords[parameter >> 5] |= 1u << (parameter & 31);
                learned = true;
            }

            break;
            case TeachesSpell:
            if (parameter > 0 && parameter <= SpellIds)
            {
                LearnSpell(member, parameter);
                // The spell's table entry is found through the item-spell lookup, and the mana
                // rise applies to that spell's school.
                placeIndex = _itemSpell(parameter);
                school = _spells[placeIndex].School;
                short cost = _spells[placeIndex].Mana;
                short maximum = member.MaxMana[school];
                short raised = (short)(maximum + ManaStep);
                // A school with no mana starts at the spell's cost, at least 20. Otherwise the cap
                // rises by 10 but never below the cost. E.g. cap 0 and cost 15 give 20; cap 30 and
                // cost 50 give 50.
                maximum = maximum == 0 ? cost < LeastMana ? LeastMana : cost : raised < cost ? cost : raised;
                member.MaxMana[school] = maximum;
                // On the status screen only the cap rises; elsewhere the school's mana is refilled
                // to the new cap.
                if (!statusScreen)
                member.Mana[school] = maximum;
                learned = true;
            }

            break;
        }

        // The item is marked used, and a consuming kind is emptied, even when nothing was learned.
        stock.Flags |= Invoked;
        if (item.InvokeConsumes != 0)
        {
            stock.Id = 0;
            _equipment.Wear(member);
            // Only worn slots are redrawn here.
            if (slot >= 60 && slot <= 78)
            _seams.RedrawWornSlot(member, slot);
        }

        if (learned)
        _seams.Taught(kind, new Teaching(item.InvokeKind, parameter, placeIndex, school, skillNewlyTaught));
        else
        _notices.Notice(ItemNotice.Failed);
    }

    /// <summary>Sets a learned spell's bit in the member's known spells.</summary>
    public void LearnSpell(PartyMember member, int id) => LearnSpell(member, _spells, id);

    /// <summary>
    /// Sets a learned spell's bit in the member's known spells, looking the spell up in the given table.
    /// </summary>
    public static void LearnSpell(PartyMember member, IReadOnlyList<SpellPlace> spells, int id)
    {
        // A spell id missing from the table changes nothing.
        foreach (SpellPlace spell in spells)
        if (spell.Id == id)
        {
            // Known spells take one word per school and level, 7 levels per school, with slot 1 at
            // bit 0. E.g. school 2, level 3, slot 4 sets bit 3 of word 17.
            member.SpellsKnown[spell.School * 7 + spell.Level] |= 1u << (spell.Slot - 1);
            return;
        }
    }
}
