/*
 * Builds a fresh item from a kind's table entry, or its starting charges alone. Found mode rolls
 * charges and durability through the dice function given to the constructor, Whole takes each die
 * at its maximum, and Existing leaves the item untouched. Make clears the item, then copies the
 * kind's name, spell, combat values and resistances.
 */
using QUAVIRA.Core.Fight;

namespace QUAVIRA.Core.Items;

public sealed class ItemMaker
{
    private readonly IReadOnlyList<ItemKind> _kinds;
    private readonly Func<Dice, int> _roll;

    private const int FixedCharges = 1024;
    private const int UniqueKind = 2;
    private const byte Identified = 4;
    private const int MarkByte = 1;

    public ItemMaker(IReadOnlyList<ItemKind> kinds, Func<Dice, int> dice)
    {
        _kinds = kinds;
        _roll = dice;
    }

    public IReadOnlyList<ItemKind> Kinds => _kinds;

    /// <summary>Rolls a die.</summary>
    public int Roll(Dice d) => _roll(d);

    /// <summary>
    /// The charges <paramref name="kind"/> starts with in <paramref name="mode"/>.
    /// <paramref name="existing"/> is consulted only for
    /// <see cref="MakeMode.Existing"/>.
    /// </summary>
    public int Charges(int kind, MakeMode mode, InventoryItem existing)
    {
        ItemKind k = _kinds[kind];
        return mode switch
        {
            MakeMode.Found =>
                (k.Flags & FixedCharges) != 0 ? 1 : Roll(k.Charges),
            MakeMode.Whole => k.Charges.Count * k.Charges.Sides + k.Charges.Bonus,
            MakeMode.Existing => existing.Charges,
            _ => 0,
        };
    }

    /// <summary>Makes an item of <paramref name="kind"/> over whatever
    /// <paramref name="item"/> held. Does nothing for
    /// <see cref="MakeMode.Existing"/>.</summary>
    public void Make(InventoryItem item, int kind, MakeMode mode)
    {
        if (mode == MakeMode.Existing) return;
        ItemKind d = _kinds[kind];
        item.Clear();
        item.Id = (short)kind;
        if (mode == MakeMode.Found)
        {
            // A found item starts identified only when its kind is flagged unique; every Whole
            // item starts identified.
            if ((d.Flags & UniqueKind) != 0) item.Flags = Identified;
            item.Condition = (short)Roll(d.Durability);
        }
        else
        {
            item.Flags = Identified;
            item.Condition = (short)((short)(d.Durability.Count * d.Durability.Sides)
                + (short)d.Durability.Bonus);
        }
        // Adds to the charges left by Clear; null is passed because Existing mode has already
        // returned.
        item.Charges += Charges(kind, mode, null);
        CopyName(d.Name, item.Name);
        item.Spell = d.Spell;
        item.Damage = d.Damage;
        item.Parry = d.Parry;
        item.Guard = d.Guard;
        d.Resistances.CopyTo(item.Resistances, 0);
        item.Heft = d.Heft;
        item.HitBonus = d.HitBonus;
        item.Penalty = d.Penalty;
        item.ArmorClass = d.ArmorClass;
        item.Regeneration = d.Regeneration;
        item.Tail[MarkByte] = 0;
        item.Toughness = d.Toughness;
    }

    private static void CopyName(byte[] from, byte[] to)
    {
        // Copies at most to.Length bytes and stops after the first zero, so from must be at least
        // that long unless a zero comes first.
        for (int i = 0; i < to.Length; i++)
        {
            to[i] = from[i];
            if (from[i] == 0) return;
        }
    }
}
