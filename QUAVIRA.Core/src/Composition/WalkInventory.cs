using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.Fight;
using QUAVIRA.Core.Items;

namespace QUAVIRA.Core.Composition;

/// <summary>
/// The flat player's item machinery and the walk world's item records around
/// it.
/// </summary>
public sealed class WalkInventory :
    IInventorySeams, IKeySeams, IItemSpellSeams, IChargeSeams
{
    /// <summary>"No pouch, no slot".</summary>
    private const int NoSlot = -1;
    private readonly Levels _levels;
    private readonly CreatureTable _table;
    private const int WornBowSlot = 66;
    private const int FirstPouchSlot = 68;
    public List<(int Member, KeyTalk Line)> Talked { get; } = [];

    public WalkInventory(Party party, IReadOnlyList<ItemKind> kinds,
        IReadOnlyList<IconSize> icons, IReadOnlyList<SpellPlace> spells,
        CreatureTable table, GameRandom random, Damage dice, SpellRules spellRules,
        WeaponChoice weapons, Levels levels)
    {
        _levels = levels;
        _table = table;
        Kinds = kinds;
        // Holds the six records as read from the party at construction.
        Members = new System.Collections.ObjectModel.ReadOnlyCollection<PartyMember?>([.. Enumerable.Range(0, 6).Select(i => party[i])]);
        // The order matters: each rule object takes those built before it.
        Maker = new ItemMaker(kinds, dice.Roll);
        Equipment = new Equipment(Maker, icons, spells, spellRules, this);
        Inventory = new Inventory(Maker, Equipment, icons, Members, weapons, random, this);
        Charges = new ChargeRules(kinds, table, Members, Inventory, weapons, random, this);
        Keys = new KeyRules(kinds, Members, table, this, this);
    }

    public IReadOnlyList<ItemKind> Kinds { get; }
    public IReadOnlyList<PartyMember?> Members { get; }
    public ItemMaker Maker { get; }

    /// <summary>The map-object spawn a machine drop asks to make (<see cref="DropInWorld"/>).</summary>
    public Action<int, int, bool, InventoryItem>? Dropping { get; set; }
    public Inventory Inventory { get; }
    public Equipment Equipment { get; }
    public ChargeRules Charges { get; }
    public KeyRules Keys { get; }

    public int Find(int member, int kind)
    {
        // The unsigned cast rejects negative members too, for example -1 becomes a huge value.
        if ((uint)member >= Members.Count || Members[member] is not { } record)
        {
            return NoSlot;
        }

        return Inventory.Find(record, kind);
    }

    /// <summary>
    /// Arms the member with the first bow kind that has a matching arrow
    /// kind, worn at the bow slot with the given arrows in the first pouch
    /// slot. (-1, -1) when nothing applies.
    /// </summary>
    public (int Bow, int Slot) ArmWithBow(int member, int arrows)
    {
        if ((uint)member >= Members.Count || Members[member] is not { } record)
        {
            return (-1, -1);
        }

        // Kind 0 is skipped. The first bow in kind order that has any matching arrow kind wins,
        // and later bows are never tried.
        for (int weapon = 1; weapon < Kinds.Count; weapon++)
        {
            ItemKind bow = Kinds[weapon];
            if (bow.Category != 1
                || bow.WeaponKind != 2)
            {
                continue;
            }

            for (int ammo = 1; ammo < Kinds.Count; ammo++)
            {
                if (Kinds[ammo].Category == 2
                    && Kinds[ammo].WeaponKind == bow.AmmunitionKind)
                {
                    // Both slots are filled before Wear, so the worn stats see the bow and the
                    // arrows.
                    Put(record, WornBowSlot, weapon, 1);
                    Put(record, FirstPouchSlot, ammo, arrows);
                    Equipment.Wear(record);
                    // The second value is the arrow kind.
                    return (weapon, ammo);
                }
            }
        }

        return (-1, -1);
    }

    private void Put(PartyMember member, int slot, int kind, int count)
    {
        // The slot is blanked first, so nothing from its earlier item survives the make.
        member.Items[slot].CopyFrom(new());
        Maker.Make(member.Items[slot], kind, MakeMode.Whole);
        // Set after Make, so the given count replaces whatever charges Make set.
        member.Items[slot].Charges = count;
    }

    /// <summary>
    /// Sets a slot's item stats through the key rules.
    /// </summary>
    public void SetItemStats(int member, int slot, int spell, int count, int sides, int bonus,
        int enchantment, int hitBonus, int charges)
        => Keys.SetStats(member, slot, spell, new Dice(count, sides, bonus), enchantment, hitBonus, charges);

    public void TellItem(int member, int slot) { }

    /// <summary>
    /// Hands a dropped item to <see cref="Dropping"/> to spawn in the world.
    /// </summary>
    public void DropInWorld(int kind, int member, bool lifted, InventoryItem item)
        => Dropping?.Invoke(kind, member, lifted, item);

    /// <summary>
    /// The local player is always in the world.
    /// </summary>
    public bool LocalPlayerInWorld() => true;

    // The local player always keeps its sheet.
    public bool KeepsSheet(int member) => true;

    /// <summary>
    /// Copies the member's armor class and shield rating to its creature.
    /// </summary>
    public void CopyArmorToCreature(int member, short armorClass, short shieldRating)
    {
        _table[member].ArmorClass = armorClass;
        _table[member].ShieldValue = shieldRating;
    }
    public void ResetWeaponObject(int member, int kind) { }
    public void DetachItemObject(int member, int place) { }

    public void Redress(int member) { }

    /// <summary>
    /// Records the member's key talk and passes it to <see cref="MemberTalk"/>.
    /// </summary>
    public void Talk(int member, KeyTalk line)
    {
        Talked.Add((member, line));
        // The talk passes an empty text.
        MemberTalk?.Invoke(member, (int)line, "");
    }

    /// <summary>The action drawer's member address.</summary>
    public Action<int, int, string>? MemberTalk { get; set; }

    // The member's spell level in a school.
    public int HighestSpellLevel(PartyMember member, int school) => _levels.SpellLevel(member, school);

    /// <summary>
    /// The overload without a school answers zero.
    /// </summary>
    public int HighestSpellLevel(PartyMember member) => 0;

    /// <summary>
    /// Reading is always possible here.
    /// </summary>
    public bool ReadiesHere(int member) => true;
}
