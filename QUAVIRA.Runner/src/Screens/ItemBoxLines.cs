/*
 * Builds the text lines of the large item card from string table rows, either for an item kind as
 * a shop lists it (OfKind) or for an owned stack (OfOwned). Both fill a fresh Buffers: Wield sets
 * the kind, damage, skill, strength and specials lines by category, and Counts sets weight, count
 * and spell. Protections, Enchants and Bonuses are filled in separately. The buffers are then
 * flattened in a fixed order. Unused lines stay as empty strings in the list, and
 * ItemBoxValues.Box drops them when it joins the card.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using QUAVIRA.Core.Fight;
using QUAVIRA.Core.Text;

namespace QUAVIRA.Runner.Screens;

/// <summary>Every line of the large item card.</summary>
internal sealed class ItemBoxLines(StringTable s, IReadOnlyList<SpellFacts> spells)
{
    /// <summary>
    /// String table rows; ItemTypes, WeaponTypes, AmmoTypes, ArmourTypes, Skills, Attacks, Resists
    /// and SpellNames are bases that an index is added to. Cursed is row 2701, the row
    /// ItemBoxValues.ItemLine also reads directly.
    /// </summary>
    const int Restricted = 2700, Cursed = Restricted + 1, DamageLine = 2702, ArmourRating = 2703, GoldLine = 2704,
        Quantity = 2705, Weight = 2706, ShieldRating = 2707, Protection = 2708, Charges = 2709, Enchant = 2710, SpellLine = 2719,
        TwoHanded = 2793, SecondWeapon = 2794, SkillLine = 2795, Strength = 2796, Special = 2797, Protect = 2798, Wear = 2799,
        DamageBonus = 2800, Hit = 2801, Tough = 2802, Regen = 2803, ArmourBonus = 2804, OneCharge = 2805, Unidentified = 2806,
        BlackFire = 2812, Strange = 2813, ItemTypes = 9400, WeaponTypes = 9500, AmmoTypes = 9550,
        ArmourTypes = 9600, Skills = 1800, Attacks = 9900, Resists = 9950,
        SpellNames = 9000;

    const short OffHand = 32;
    /// <summary>
    /// Cast to char, 32 is the space that Specials puts between its pieces.
    /// </summary>
    const byte NoSpellLine = 32;
    /// <summary>
    /// The one spell id below that gets the BlackFire row; other creature-row spells get Strange.
    /// </summary>
    const int BlackFireSpell = 1013;

    // Item spell rows from here on belong to creatures.
    const int CreatureSpells = 1000;

    /// <summary>
    /// Percent shares per armour type, indexed as Armour computes it; the product with the armour
    /// value is in hundredths.
    /// </summary>
    static readonly int[] ArmourShares = [40, 30, 20, 15, 15, 0];
    /// <summary>
    /// Resistance indices shown, in this order; index 10 is an average, and r needs at least 16
    /// entries.
    /// </summary>
    static readonly int[] Listed = [0, 1, 2, 3, 4, 6, 9, 10, 12, 13, 15];

    /// <summary>The box for a kind as the shop lists it.</summary>
    public IReadOnlyList<string> OfKind(ItemKind k)
    {
        var b = new Buffers();
        // Category 12 shows only its type name; the others use the kind's own armour class and
        // base damage.
        Wield(b, k, k.Category is 12 ? Text(ItemTypes + k.Category) : KindLine(k, k.ArmorClass), k.Damage, k.ArmorClass);
        b.Protections = Protections(k.Resistances);
        b.Enchants = Joined(Signed(Enchant, k.Heft), Signed(Hit, k.HitBonus));
        // Toughness prints unsigned with a '%' argument, and nothing at zero.
        b.Bonuses = Joined(k.Toughness != 0 ? F(Tough, k.Toughness, '%') : "", Signed(Regen, k.Regeneration));
        if (k.Category != 12)
        {
            // The top of the charge roll, e.g. 2 dice of 6 plus 1 gives 13.
            int count = k.Charges.Count * k.Charges.Sides + k.Charges.Bonus;
            Counts(b, k, k.Spell, count);
        }
        return [b.Kind, b.Skill, b.Strength, b.Damage, b.Specials, .. b.Protections, b.Enchants, b.Bonuses, b.Spell, b.Count, b.Weight];
    }

    /// <summary>The box for an owned stack; an unidentified stack hides its power.</summary>
    public (string Notice, IReadOnlyList<string> Lines) OfOwned(InventoryItem item, ItemKind k, bool usable)
    {
        // Item flag bit 2 selects the Cursed row.
        string notice = (item.Flags & 2) is not 0 ? Text(Cursed) : "";

        if (!usable) notice = Joined(notice, Text(Restricted));
        var b = new Buffers();
        // Category 12 prints the stack's Charges through the GoldLine row.
        Wield(b, k, k.Category is 12 ? F(GoldLine, item.Charges) : KindLine(k, item.ArmorClass), item.Damage, item.ArmorClass);
        if (k.Category != 12) Counts(b, k, item.Spell, item.Charges);
        b.Protections = Protections(item.Resistances);
        b.Wear = WearLine(item, k);
        // Only the gain over the kind shows, e.g. kind bonus 1 and item bonus 3 print +2; armour
        // works the same way.
        b.Enchants = Joined(Signed(Enchant, item.Heft), Signed(Hit, item.HitBonus), Signed(DamageBonus, item.Damage.Bonus - k.Damage.Bonus));
        b.Bonuses = Joined(item.Toughness != 0 ? F(Tough, item.Toughness, '%') : "", Signed(ArmourBonus, item.ArmorClass - k.ArmorClass), Signed(Regen, item.Regeneration));
        // With flag bit 4 clear, the damage line becomes the Unidentified row and power lines are
        // cleared. Kind, weight and wear stay, and count stays only for kinds with flag 16.
        if ((item.Flags & 4) is 0)
        {
            b.Damage = Text(Unidentified);
            b.Skill = b.Strength = b.Specials = b.Spell = b.Enchants = b.Bonuses = "";
            b.Protections = [];
            if ((k.Flags & 16) is 0) b.Count = "";
        }
        // Same order as OfKind, with the Wear line added between count and weight.
        return (notice, [b.Kind, b.Skill, b.Strength, b.Damage, b.Specials, .. b.Protections, b.Enchants, b.Bonuses, b.Spell, b.Count, b.Wear, b.Weight]);
    }

    void Wield(Buffers b, ItemKind k, string kind, Dice damage, int armour)
    {
        b.Kind = kind;

        // Category 1 fills damage (blank for WeaponKind 2), skill, strength and specials; 2 fills
        // damage and specials; 3 an armour rating; 5 a protection line only when nonzero; any
        // other category only sets Kind.
        switch (k.Category)
        {
            case 1:
                b.Damage = k.WeaponKind is 2 ? "" : DamageText(damage);
                b.Skill = F(SkillLine, Text(Skills + k.Skill));
                b.Strength = F(Strength, k.StrengthNeeded);
                b.Specials = Specials(k);
                break;
            case 2:
                b.Damage = DamageText(damage);
                b.Specials = Specials(k);
                break;
            case 3:
                b.Damage = Armour(k, armour);
                break;
            case 5:
                if (armour != 0) b.Damage = F(Protection, Sign(armour), Math.Abs(armour));
                break;
        }
    }

    /// <summary>A weapon kind says how it is wielded or names its type; ammo and armour name their type; a shield says how good it is.</summary>
    string KindLine(ItemKind k, int armour)
    {
        string klas = Text(ItemTypes + k.Category);

        // Flag 64 is tested before 32, so a kind with both reads as TwoHanded; category 4 prints a
        // signed rating, e.g. -3 as '-' and 3.
        return k.Category switch
        {
            1 => (k.Flags & 64) is not 0 ? Text(TwoHanded)
                : (k.Flags & 32) is not 0 ? Text(SecondWeapon)
                : Text(WeaponTypes + k.WeaponKind) + " " + klas,
            2 => Text(AmmoTypes + k.WeaponKind) + " " + klas,
            3 => Text(ArmourTypes + k.WeaponKind) + " " + klas,
            4 => F(ShieldRating, klas, Sign(armour), Math.Abs(armour)),
            _ => klas,
        };
    }

    /// <summary>Weight and, when countable, the count; otherwise the spell and its charges.</summary>
    void Counts(Buffers b, ItemKind k, int spell, int count)
    {
        // With flag 16 the weight covers the whole stack in tenths, e.g. weight 3 and count 25
        // give 75, printed as 7 and 5.
        if ((k.Flags & 16) is not 0)
        {
            b.Weight = F(Weight, k.Weight * count / 10, k.Weight * count % 10);
            b.Count = F(Quantity, count);
        }
        else
        {
            b.Weight = F(Weight, k.Weight / 10, k.Weight % 10);

            // The spell line needs a nonzero spell and StyleB bit 32 clear; a count of 1 takes the
            // OneCharge row, and zero or less prints nothing.
            if (spell is not 0 && (k.StyleB & 32) is 0)
            {
                b.Spell = SpellText(spell);

                if (count > 0)
                    b.Count = F(count is 1 ? OneCharge : Charges, count);
            }
        }
    }

    /// <summary>The spell line of a magic item, else its fixed line.</summary>
    string SpellText(int spell)
    {
        int row = SpellRules.ItemSpellRow(spells, spell);

        // A negative row gives no line. Rows from CreatureSpells up get a fixed line; the rest are
        // named by Id, e.g. Id 1 gives row 9000.
        return row >= 0
            ? row >= CreatureSpells ? Text(spell is BlackFireSpell ? BlackFire : Strange) : F(SpellLine, Text(SpellNames + spells[row].Id - 1))
            : "";
    }

    string Specials(ItemKind k)
    {
        // Entries with Kind 0 are skipped; any names follow the Special row, all joined by spaces.
        var names = k.Specials.Where(a => a.Kind is not 0).Select(a => Text(Attacks + a.Kind)).ToList();
        return names.Count is 0 ? "" : string.Join((char)NoSpellLine, [Text(Special), .. names]);
    }

    List<string> Protections(byte[] r)
    {
        var result = new List<string>();

        foreach (int which in Listed)
        {
            // Index 10 averages four entries with integer division, e.g. 20, 10, 0, 10 gives 10;
            // only positive values make a line.
            int r2 = which is 10 ? (r[10] + r[5] + r[8] + r[7]) / 4 : r[which];

            if (r2 > 0)
                result.Add(Text(Protect) + " " + CFormat.Sprintf("%s:%d%c", [Text(Resists + which), r2, '%']));
        }
        return result;
    }

    /// <summary>Worn down, the share lost shows with row 2799.</summary>
    string WearLine(InventoryItem item, ItemKind k)
    {
        int max = k.Durability.Count * k.Durability.Sides + k.Durability.Bonus;
        // Zero maximum durability counts as whole; e.g. condition 30 of 40 gives 75, shown as 25%
        // worn.
        int state = max is 0 ? 100 : 100 * item.Condition / max;
        return state >= 100 ? "" : F(Wear, 100 - state, '%');
    }

    /// <summary>
    /// Lowest roll is Count plus Bonus and highest is Count times Sides plus Bonus, e.g. 2d4+1
    /// prints 3 and 9.
    /// </summary>
    string DamageText(Dice d) => F(DamageLine, d.Count + d.Bonus, d.Count * d.Sides + d.Bonus);

    string Armour(ItemKind k, int armour)
    {
        // WeaponKind 5 uses type 2's share, and types outside 0 to 5 rate 0; e.g. type 0 with
        // armour 7 gives 280, printed as 2 and 80.
        int klass = k.WeaponKind is 5 ? 2 : k.WeaponKind;
        int shares = klass is >= 0 and < 6 ? ArmourShares[klass] * armour : 0;
        return F(ArmourRating, shares / 100, shares % 100);
    }

    /// <summary>A value's own sign that prints nothing at zero.</summary>
    string Signed(int id, int value) => value is 0 ? "" : F(id, Sign(value), Math.Abs(value));

    /// <summary>
    /// Empty pieces are dropped so joined lines have no doubled spaces.
    /// </summary>
    static string Joined(params string[] pieces) => string.Join(' ', pieces.Where(p => p.Length > 0));

    /// <summary>A row of the strings file with its directives filled in.</summary>
    string F(int id, params object[] args) => CFormat.Sprintf(s.Text(id), args);

    string Text(int id) => s.Text(id);

    /// <summary>
    /// Zero counts as '+', though Signed never passes zero.
    /// </summary>
    static char Sign(int v) => v >= 0 ? '+' : '-';

    /// <summary>
    /// Each line starts empty, so a line no step sets comes out as an empty string.
    /// </summary>
    sealed class Buffers
    {
        public string Kind = "", Damage = "", Skill = "", Strength = "", Weight = "", Count = "", Spell = "", Specials = "",
            Bonuses = "", Wear = "", Enchants = "";
        public List<string> Protections = [];
    }
}
