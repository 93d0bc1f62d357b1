/*
 * Measures how far an item's values exceed those of its kind as counts of enchantments, and turns
 * those counts into a gold price. Count fills the counts array, which Value then reads. Each count
 * kind has a base worth that doubles for every further count. Items whose kind carries the
 * BodyParts flag are then scaled by their share of a full load of charges.
 */
using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Fight;

namespace QUAVIRA.Core.Items;

/// <summary>
/// Counting the enchantments on an item, and what they are worth in gold.
/// </summary>
public static class ItemEnchants
{
    // the width of the counts array
    public const int Kinds = 13;

    public const int Spell = 0;
    public const int FirstResistance = 3;
    public const int Heft = 6;
    public const int Damage = 7;
    public const int Toughness = 8;
    public const int Armor = 9;
    public const int Regeneration = 10;
    public const int Mark = 11;
    /// <summary>
    /// BodyParts is a bit of ItemKind.Flags, not an index into the counts.
    /// </summary>
    public const int BodyParts = 16;

    private const int NoSlot = -1;
    private const int ResistanceStep = 20;
    private const int ToughnessStep = 20;
    private const int MarkByte = 1;

    // the resistances counted, by their index in the item's table
    private static ReadOnlySpan<int> CountedResistances => [1, 6, 0];

    /// <summary>
    /// Fills <paramref name="counts"/> - the thirteen kinds above - and returns
    /// their sum. The array is cleared first.
    /// </summary>
    public static int Count(PartyMember member, ItemKind kind, int slot, int[] counts)
    {
        Array.Clear(counts, 0, Kinds);
        if (slot == NoSlot) return 0;
        InventoryItem item = member.Items[slot];
        int total = 0;
        // A spell counts once when the kind has none and the item has one.
        if (kind.Spell == Spell && item.Spell != Spell)
        {
            counts[Spell] = 1;
            total++;
        }
        for (int i = 0; i < CountedResistances.Length; i++)
        {
            // Each full 20 points of resistance is one count, truncated, so 45 gives 2.
            counts[FirstResistance + i] = item.Resistances[CountedResistances[i]] / ResistanceStep;
            total += counts[FirstResistance + i];
        }
        // Only a negative kind heft is taken away: item 3 against kind -2 gives 5, while a
        // positive kind heft is ignored; the result is clamped at 0.
        int heft = item.Heft - (kind.Heft < 0 ? kind.Heft : 0);
        counts[Heft] = heft > 0 ? heft : 0;
        total += counts[Heft];
        // Damage and armor differences are not clamped, so below-kind values lower the returned
        // sum, though Value skips them.
        counts[Damage] = item.Damage.Bonus - kind.Damage.Bonus;
        total += counts[Damage];
        int toughness = item.Toughness - kind.Toughness;
        // Toughness rounds up per 20 points: 41 over the kind gives 2 + 1 = 3.
        counts[Toughness] = toughness > 0 ? toughness / ToughnessStep
            + (toughness % ToughnessStep != 0 ? 1 : 0) : 0;
        total += counts[Toughness];
        counts[Armor] = item.ArmorClass - kind.ArmorClass;
        total += counts[Armor];
        if (item.Regeneration > 0)
        {
            counts[Regeneration] = item.Regeneration;
            total += item.Regeneration;
        }
        if (item.Tail[MarkByte] > 0)
        {
            counts[Mark]++;
            total++;
        }
        return total;
    }

    /// <summary>Gold worth of the enchantments on <paramref name="slot"/>. Zero
    /// if there is no slot.</summary>
    public static int Value(
        PartyMember member,
        ItemKind kind,
        int slot,
        IReadOnlyList<short> bodyPartShares)
    {
        if (slot == NoSlot) return 0;
        int[] counts = new int[Kinds];
        // One more than the count sum; it multiplies the kind's price in the toughness worth.
        int number = Count(member, kind, slot, counts) + 1;
        InventoryItem item = member.Items[slot];
        int charges = item.Charges;
        int resistance = counts[FirstResistance] + counts[FirstResistance + 1] + counts[FirstResistance + 2];
        bool seenResistance = false;
        int total = 0;
        for (int j = 0; j < Kinds; j++)
        {
            if (counts[j] <= 0) continue;
            // Each kind adds growth, 2×growth and so on, once per count: 3 heft counts give 1000 +
            // 2000 + 4000 = 7000. The first positive resistance entry prices all resistance counts
            // together, and later entries add 0.
            var (growth, times) = j switch
            {
                Spell => (charges * 200, 1),
                1 => (charges * 300, 1),
                2 => (charges * 400, 1),
                FirstResistance or FirstResistance + 1 or FirstResistance + 2 =>
                    seenResistance ? (0, counts[j])
                                   : (ResistanceWorth(kind, bodyPartShares), resistance),
                Heft or Damage or Armor => (1000, counts[j]),
                Toughness => (kind.Price * number, counts[j]),
                Regeneration => (10000, counts[j]),
                Mark => (5000, counts[j]),
                _ => (0, 0),
            };
            if (j is FirstResistance or FirstResistance + 1 or FirstResistance + 2) seenResistance = true;
            for (int i = 0; i < times; i++)
            {
                total += growth;
                growth += growth;
            }
        }
        // such items are worth their share of a full load of charges
        if ((kind.Flags & BodyParts) != 0)
        {
            Dice damage = kind.Charges;
            int given = damage.Count * damage.Sides + damage.Bonus;
            // Multiplied before dividing: a total of 9000 with 5 of 10 full charges becomes 4500.
            if (given > 0) total = charges * total / given;
        }
        return total;
    }

    private static int ResistanceWorth(ItemKind kind, IReadOnlyList<short> shares)
    {
        // Kinds outside category 3 are worth 2500; category 3 takes a percentage share chosen by
        // WeaponKind, with 5 read as 2 and out-of-range kinds as 0, so a share of 40 gives 1000.
        if (kind.Category != 3) return 2500;
        int weapon = kind.WeaponKind == 5 ? 2 : kind.WeaponKind;
        int share = weapon >= 0 && weapon < shares.Count ? shares[weapon] : 0;
        return share * 2500 / 100;
    }
}
