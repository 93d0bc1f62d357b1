using System;
using System.Collections.Generic;

namespace QUAVIRA.Core.Fight;

/// <summary>A spell report: its line kind, the line, the creature and the amount.</summary>
public readonly record struct SpellReport(SpellLineKind Kind, int Line, int Mon, int Amount = 0);

/// <summary>
/// A count of dice with their number of sides, and the constant thrown on top.
/// </summary>
public readonly record struct Dice(int Count, int Sides, int Bonus)
{
    /// <summary>Rolls the dice: <see cref="Bonus"/>, then one face per <see cref="Count"/>.</summary>
    /// <remarks>A nonpositive count leaves the constant; each die throws one to <see cref="Sides"/>.</remarks>
    public int Roll(GameRandom random)
    {
        // The bonus is the starting total and each die adds one to Sides, so Dice(2, 6, 3) gives 5
        // to 15, and a zero or negative count returns just the bonus.
        var total = Bonus;
        for (var pieces = Count; pieces > 0; pieces--)
            total += random.Next(Sides) + 1;
        return total;
    }
}

/// <summary>
/// One item kind of the weapon and armour tables.
/// </summary>
public sealed class ItemKind
{
    /// <summary>The close weapon category.</summary>
    public const short CloseWeapon = 0;

    /// <summary>The thrown weapon category.</summary>
    public const short ThrownWeapon = 1;

    /// <summary>The bow category.</summary>
    public const short Bow = 2;

    /// <summary>The stacking flag.</summary>
    public const short Stacks = 16;

    /// <summary>The thrusting flag.</summary>
    public const short Thrusts = 32;

    public const short Weapon = 1;

    public const short Ammunition = 2;

    public const short Armor = 3;

    public const short Shield = 4;

    public short Category;
    /// <summary>The weapon kind the fight reads.</summary>
    public short WeaponKind;
    /// <summary>The kind's provoking byte.</summary>
    public byte Provokes;
    /// <summary>The spell this kind carries.</summary>
    public short Spell;
    /// <summary>The dice a kind's durability is rolled with.</summary>
    public Dice Durability;
    /// <summary>The extent of the strike's arm in game units.</summary>
    public int Reach;
    /// <summary>The shortest span the arm accepts.</summary>
    public int MinimumReach;
    /// <summary>The ammunition kind.</summary>
    public short AmmunitionKind;
    /// <summary>The strength an item's worn form asks for.</summary>
    public short StrengthNeeded;
    public short Toughness;
    /// <summary>The skill the item uses.</summary>
    public short Skill;
    public ushort EnchantKinds;
    public short Flags;
    public byte StyleA;
    public byte StyleB;
    /// <summary>The damage dice of one strike.</summary>
    public Dice Damage;
    public short Parry;
    /// <summary>The weighting between weapon strength and the wielder's strength.</summary>
    public short Heft;
    /// <summary>The signed constant added to the blow throw.</summary>
    public short HitBonus;
    public short ArmorValue;
    /// <summary>The kind is wielded in both hands.</summary>
    public const short TwoHanded = 64;

    public const short Bound = 1;

    public const short KnownAtOnce = 2;

    public const short Enchanted = 512;

    public const short SingleCharge = 1024;

    public const short Exclusive = 16384;

    public const short NoShopEnchanting = 8192;

    /// <summary>
    /// 0x8000 does not fit in a short, so it becomes -32768. Bit tests with &amp; still work, but a
    /// sign comparison such as Flags &gt; 0 is false when this bit is set.
    /// </summary>
    public const short Unwieldy = unchecked((short)0x8000);

    public const short Jewelry = 5;

    public const short Gold = 12;

    public const short Resource = 13;

    public const short Wand = 10;

    public const short Clothing = 14;

    public const short Book = 15;

    /// <summary>The item's icon.</summary>
    public short Icon;
    /// <summary>The carry weight the item contributes.</summary>
    public short Weight;
    /// <summary>The kind of effect the item invokes when requested.</summary>
    public byte InvokeKind;
    /// <summary>The chosen effect the item invokes within its invocation kind.</summary>
    public byte InvokeParameter;
    /// <summary>The charges an invocation consumes.</summary>
    public short InvokeConsumes;
    /// <summary>The shopkeeper price of the kind.</summary>
    public int Price;
    public int TextId;
    /// <summary>The dice a held item's charges are rolled with.</summary>
    public Dice Charges;
    public uint Restrictions;
    public byte Cursed;
    public byte CurseEffect;
    public short CurseTicks;
    /// <summary>The item's guard contribution.</summary>
    public short Guard;
    /// <summary>The item's penalty.</summary>
    public short Penalty;
    /// <summary>The item's armour contribution.</summary>
    public short ArmorClass;
    public short Regeneration;
    public short Costume;
    public short Model;

    /// <summary>The use kind, kept in <see cref="Provokes"/>.</summary>
    public byte UseKind
    {
        // UseKind and Provokes share one byte, so writing either one changes the other.
        get => Provokes;
        set => Provokes = value;
    }

    public IReadOnlyList<WeaponSpecial> Specials = Array.Empty<WeaponSpecial>();

    public byte[] Name = new byte[22];
    public byte[] UnknownName = new byte[22];
    /// <summary>The element resistances.</summary>
    public byte[] Resistances = new byte[16];
}

/// <summary>One carried item.</summary>
public sealed class InventoryItem
{
    public short Id;

    public const byte Equipped = 1;

    public const byte Magical = 32;

    public short Condition;
    public byte Flags;
    public short Toughness;
    public int Charges;
    public Dice Damage;
    public short Parry;
    public short Heft;
    public short HitBonus;
    public short Spell;

    public const int NameSize = 22;

    public const int ResistanceCount = 16;

    public const int TailSize = 8;

    public const byte CursedWorn = 2;

    public const byte Identified = 4;

    public const byte Unique = 8;

    public byte FlagsHigh;
    public short Guard;
    public short Penalty;
    public short ArmorClass;
    public short Regeneration;

    /// <summary>Whether both items share name, spell, and every combat value.</summary>
    public bool SameMake(InventoryItem other) =>
        Name.AsSpan().SequenceEqual(other.Name)
        && Spell == other.Spell
        && Damage == other.Damage
        && Parry == other.Parry
        && Guard == other.Guard
        && Resistances.AsSpan().SequenceEqual(other.Resistances)
        && Heft == other.Heft
        && HitBonus == other.HitBonus
        && Penalty == other.Penalty
        && ArmorClass == other.ArmorClass
        && Regeneration == other.Regeneration
        && Toughness == other.Toughness
        && Tail.AsSpan().SequenceEqual(other.Tail);

    /// <summary>Copies every field of <paramref name="from"/> into this item.</summary>
    public void CopyFrom(InventoryItem from)
    {
        // Arrays are copied element by element into this item's own arrays, so later edits to one
        // item's arrays do not reach the other. A source array longer than the destination makes
        // CopyTo throw. Clear relies on this to zero the arrays in place.
        Id = from.Id;
        Condition = from.Condition;
        Flags = from.Flags;
        FlagsHigh = from.FlagsHigh;
        // Id, Condition, Flags, FlagsHigh and Charges are copied, but SameMake does not compare
        // them, so two items of the same make can differ in these.
        Charges = from.Charges;
        from.Name.CopyTo(Name, 0);
        Spell = from.Spell;
        Damage = from.Damage;
        Parry = from.Parry;
        Guard = from.Guard;
        from.Resistances.CopyTo(Resistances, 0);
        Heft = from.Heft;
        HitBonus = from.HitBonus;
        Penalty = from.Penalty;
        ArmorClass = from.ArmorClass;
        Regeneration = from.Regeneration;
        Toughness = from.Toughness;
        from.Tail.CopyTo(Tail, 0);
    }

    /// <summary>Resets this item to an empty one.</summary>
    public void Clear() => CopyFrom(new InventoryItem());

    /// <summary>Returns a separate copy of this item.</summary>
    public InventoryItem Copy()
    {
        var copy = new InventoryItem();
        copy.CopyFrom(this);
        return copy;
    }

    /// <summary>
    /// SameMake returns false for arrays of different lengths, and CopyFrom needs the source no
    /// longer than this item's arrays, so keep these sizes when replacing an array.
    /// </summary>
    public byte[] Name = new byte[NameSize];
    public byte[] Resistances = new byte[ResistanceCount];
    public byte[] Tail = new byte[TailSize];
}
