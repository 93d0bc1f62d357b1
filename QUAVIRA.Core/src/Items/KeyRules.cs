using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.Events;
using QUAVIRA.Core.Fight;

namespace QUAVIRA.Core.Items;

/// <summary>
/// Keys: whether a held key fits, relabelling a key item's stats, and whether a tagged object's wanted key is in hand.
/// </summary>
public sealed class KeyRules
{
    private readonly IReadOnlyList<ItemKind> _kinds;
    private readonly IReadOnlyList<PartyMember> _party;
    private readonly CreatureTable _table;
    private readonly IKeySeams _seams;
    private readonly IInventorySeams _inventorySeams;

    /// <summary>An entity's object id holds 100000 per unit of its first coordinate.</summary>
    private const int EntityIds = 100000;

    /// <summary>Hands the item kind catalogue, the party, the live member table, and the seams for keys and for an inventory change.</summary>
    public KeyRules(IReadOnlyList<ItemKind> kinds, IReadOnlyList<PartyMember> party, CreatureTable table, IKeySeams seams, IInventorySeams inventorySeams)
    {
        _kinds = kinds;
        _party = party;
        _table = table;
        _seams = seams;
        _inventorySeams = inventorySeams;
    }

    /// <summary>The mark appended to a relabelled key's name.</summary>
    private static ReadOnlySpan<byte> QuestMark => " (+)"u8;

    /// <summary>
    /// Whether member <paramref name="member"/> holds <paramref name="key"/> at slot <paramref name="slot"/>. A member
    /// out of range, not in use or not alive fails silently; an empty hand (slot -1) says so; a held item says whether
    /// it fits.
    /// </summary>
    public bool KeyFits(int member, int key, int slot)
    {
        // Only members 0-5 who are in use and alive can try a key; any other member fails without
        // a line.
        if (member < 0 || member >= 6 || _table[member].InUse == 0 || _table[member].DeathState != DeathStates.Alive)
        return false;
        if (slot == -1)
        {
            _seams.Talk(member, KeyTalk.NothingInHand);
            return false;
        }

        short held = _party[member].Items[slot].Id;
        // An empty slot fails without a line.
        if (held == 0)
        return false;
        _seams.Talk(member, held == key ? KeyTalk.Fits : KeyTalk.WrongItem);
        return held == key;
    }

    /// <summary>
    /// Relabels a key item: its name becomes the kind's name with the quest mark; its spell, charges, damage, heft and
    /// hit bonus become the given values; the inventory is told of the slot.
    /// </summary>
    public void SetStats(int member, int slot, int spell, Dice damage, int enchantment, int hitBonus, int charges)
    {
        InventoryItem item = _party[member].Items[slot];
        byte[] name = _kinds[item.Id].Name;
        // The kind's name ends at its first zero byte; with no zero byte the whole array is the
        // name.
        int end = Array.IndexOf(name, (byte)0);
        end = end < 0 ? name.Length : end;
        // The kind's name, then the quest mark, then a terminating zero.
        byte[] relabelled = [.. name.AsSpan(0, end).ToArray().Concat(QuestMark.ToArray()), 0];
        // The copy is cut to the length of the item's name buffer.
        relabelled.AsSpan(0, relabelled.Length < item.Name.Length ? relabelled.Length : item.Name.Length).CopyTo(item.Name);
        item.Spell = (short)spell;
        item.Charges = charges;
        item.Damage = damage;
        // The enchantment value is stored as the item's heft.
        item.Heft = (short)enchantment;
        item.HitBonus = (short)hitBonus;
        _inventorySeams.TellItem(member, slot);
    }

    /// <summary>
    /// Whether the member's hand holds the key a switch of the tagged object wants. An entity tag (top bit set) matches
    /// a switch by its coordinates, any other tag by the object ids.
    /// </summary>
    public bool RightKey(int member, int tag, int slot, IReadOnlyList<EventSwitch> switches, ObjectIds ids)
    {
        if (slot == -1)
        return false;
        // The top bit marks an entity tag. Bits 16-23 hold Y and bits 0-15 hold X; e.g. 0x80030012
        // is Y 3, X 18.
        bool entity = (tag & 0x80000000u) != 0;
        int coordinateY = (tag & 0x00FF0000) >> 16;
        int coordinateX = tag & 0xFFFF;
        // Switch 0 is never examined.
        for (int i = 1; i < switches.Count; i++)
        {
            EventSwitch wanted = switches[i];
            if (wanted.IsEntity != (entity ? 1 : 0))
            continue;
            // An entity switch's object id packs Y times 100000 plus X; e.g. 300018 is Y 3, X 18.
            bool aboard = entity ? wanted.ObjectId / EntityIds == coordinateY && wanted.ObjectId % EntityIds == coordinateX : ids.Tag(wanted.ObjectId) == tag;
            if (!aboard)
            continue;
            // A switch with no key item never matches.
            if (wanted.KeyItem > 0 && wanted.KeyItem == _party[member].Items[slot].Id)
            return true;
        }

        return false;
    }
}
