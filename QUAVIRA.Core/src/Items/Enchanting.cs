using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Fight;

namespace QUAVIRA.Core.Items;

/// <summary>Item enchanting: which kinds qualify, the enchantment menu a hero's skill and known spells offer, the tier test, the price schedule, and the mutation each enchantment lays on the item.</summary>
public sealed class Enchanting(
    IReadOnlyList<ItemKind> kinds,
    Levels levels,
    IReadOnlyList<short> bodyPartShares)
{
    /// <summary>The enchanting mode (the other mode is blessing).</summary>
    public const int Enchant = 4;

    /// <summary>
    /// SkillOf maps every mode other than Enchant to skill 27.
    /// </summary>
    public const int Bless = 5;

    /// <summary>The 13 enchantment indexes: 0-2 spells, 3-5 resistances, then hit, damage, toughness, armor, regenerate, special and recharge.</summary>
    public const int Zap = 0;

    public const int Flamestrike = 1;

    public const int Iceball = 2;

    public const int Hit = 6;

    public const int Damage = 7;

    public const int Toughness = 8;

    public const int Armor = 9;

    public const int Regenerate = 10;

    public const int Special = 11;

    public const int Recharge = 12;

    /// <summary>
    /// Enchantment index i corresponds to bit i of ItemKind.EnchantKinds.
    /// </summary>
    private const int Kinds = 13;

    private const int NoSlot = -1;

    /// <summary>The reply word when the hero can't pay.</summary>
    private const int NoGold = 900;

    /// <summary>The enchant skill; the bless skill follows it.</summary>
    private const int EnchantSkill = 26;

    private const int ResistanceStep = 20;

    private const int MostResistance = 90;

    private const int ToughnessStep = 20;

    private const int MostToughness = 99;

    private const short Shield = 4;

    private const short Ammunition = 2;

    private const short Weapon = 1;

    private const int ToughnessCap = 99;

    private const int RegenerationCap = 3;

    /// <summary>
    /// The menu drops a resistance at 80 or more, while a step may still carry it up to
    /// MostResistance (70 goes to 90).
    /// </summary>
    private const int ResistanceCap = 80;

    /// <summary>The spells whose knowledge unlocks the enchantments.</summary>
    private const int Fire = 34;

    private const int Cold = 40;

    private const int Lightning = 78;

    private const int Strike = 16;

    private const int Toughen = 68;

    private const int Might = 88;

    /// <summary>The spells the spell enchantments bind into the item.</summary>
    private const short ZapSpell = 76;

    private const short FlamestrikeSpell = 24;

    private const short IceballSpell = 35;

    private const int ResistanceKinds = 3;

    private static bool NoRecharge(short category)
    {
        // Categories 6-8 and 14 never get the recharge offer from their category.
        return category is >= 6 and <= 8 || category == 14;
    }

    private static int SkillOf(int mode)
    {
        return (mode == Enchant ? 0 : 1) + EnchantSkill;
    }

    private static int Most(Dice dice)
    {
        // Highest roll of the dice, e.g. 2d6+1 gives 13.
        return dice.Count * dice.Sides + dice.Bonus;
    }

    public bool KindTaken(int kind, int mode)
    {
        var def = kinds[kind];
        // Flag 8192 bars a kind, and a kind with no enchant bits has nothing to offer.
        if ((def.Flags & 8192) != 0 || def.EnchantKinds == 0)
        {
            return false;
        }

        bool qualifies = def.Category is >= 1 and <= 5;
        // Only categories 1-5 qualify. Enchant mode also rejects categories 2 and 4 and category-1
        // items with a weapon kind, the same test MayEnchant repeats.
        if (mode == Enchant && (def.Category is Ammunition or Shield || (def.Category == 1 && def.WeaponKind != 0)))
        {
            qualifies = false;
        }

        return qualifies;
    }

    /// <summary>Re-check before a purchase: -1 (the item can't be enchanted here), 0 (skill not above the item's enchantment count), or the skill left over the count.</summary>
    public int MayEnchant(PartyMember member, int kind, int slot, int mode)
    {
        var k = kinds[kind];
        if (mode == Enchant && (k.Category is Ammunition or Shield || (k.Category == 1 && k.WeaponKind != 0)))
        {
            return -1;
        }

        var counts = new int[Kinds];
        int count = ItemEnchants.Count(member, k, slot, counts);
        int skill = member.SkillLevel((Skill)SkillOf(mode));
        // Skill must exceed the count already on the item: skill 3 with 3 enchantments yields 0.
        if (skill <= count)
        {
            return 0;
        }

        bool tiered = mode == Enchant
            ? levels.Knows(member, Fire) | levels.Knows(member, Cold) | levels.Knows(member, Lightning)
            : levels.Knows(member, Strike) | levels.Knows(member, Toughen) | levels.Knows(member, Might);
        var held = member.Items[slot];
        if (mode == Enchant && held.Spell > 0)
        {
            if (!NoRecharge(k.Category))
            {
                tiered = true;
            }

            // Full charge is the kind's dice maximum when the kind has a spell, else the base
            // skill level. This check runs last, so a full item yields -1 even when spells are
            // known.
            if ((k.Spell > 0 ? Most(k.Charges) : member.BaseSkillLevel(SkillOf(mode))) <= held.Charges)
            {
                tiered = false; // already at full charge
            }
        }

        return tiered ? skill - count : -1;
    }

    /// <summary>The enchantment indexes offered for the item, ascending: the kind's own set, recharge where it applies, less what is capped, what the mode excludes, and what the hero's known spells don't unlock.</summary>
    public List<int> Offers(PartyMember member, int kind, int slot, int mode)
    {
        var k = kinds[kind];
        var held = member.Items[slot];
        var from = new int[Kinds];
        for (int i = 0; i < Kinds; i++)
        {
            from[i] = (k.EnchantKinds & (1 << i)) != 0 ? 1 : 0;
        }

        if (!NoRecharge(k.Category))
        {
            from[Recharge] = 1;
        }

        if (held.Spell > 0)
        {
            // An item already holding a spell takes no further spell.
            from[Zap] = from[Iceball] = from[Flamestrike] = 0;
            // Recharge survives only in enchant mode (it is cleared below otherwise), so skill 26
            // is the one that counts here.
            if ((k.Spell > 0 ? Most(k.Charges) : member.BaseSkillLevel(EnchantSkill)) <= held.Charges)
            {
                from[Recharge] = 0; // already at full charge
            }
        }
        else
        {
            // Recharge applies only to items holding a spell.
            from[Recharge] = 0;
        }

        if (held.Toughness >= ToughnessCap)
        {
            from[Toughness] = 0;
        }

        if (held.Regeneration >= RegenerationCap)
        {
            from[Regenerate] = 0;
        }

        // Enchantments 3, 4 and 5 map to Resistances[1], [6] and [0], matching Lay.
        if (held.Resistances[1] >= ResistanceCap)
        {
            from[3] = 0;
        }

        if (held.Resistances[6] >= ResistanceCap)
        {
            from[4] = 0;
        }

        if (held.Resistances[0] >= ResistanceCap)
        {
            from[5] = 0;
        }

        from[Special] = 0;

        if (mode == Enchant)
        {
            from[6] = from[7] = from[8] = from[9] = from[Regenerate] = 0;
        }
        else
        {
            from[0] = from[1] = from[2] = from[3] = from[4] = from[5] = 0;
            from[Recharge] = 0;
        }

        // Each known spell unlocks a pair of enchantments.
        if (!levels.Knows(member, Fire))
        {
            from[Flamestrike] = from[3] = 0;
        }

        if (!levels.Knows(member, Cold))
        {
            from[4] = from[Iceball] = 0;
        }

        if (!levels.Knows(member, Lightning))
        {
            from[Zap] = from[Armor] = 0;
        }

        if (!levels.Knows(member, Strike))
        {
            from[Hit] = from[Regenerate] = 0;
        }

        if (!levels.Knows(member, Toughen))
        {
            from[Toughness] = 0;
        }

        if (!levels.Knows(member, Might))
        {
            from[5] = from[Damage] = 0;
        }

        var list = new List<int>();
        for (int i = 0; i < Kinds; i++)
        {
            if (from[i] != 0)
            {
                list.Add(i);
            }
        }

        return list;
    }

    /// <summary>The price of an enchantment: a base cost doubled once per enchantment of the same kind already on the item (the three resistances counted together), spells and recharge priced once from the skill level; charged kinds scale the price by the charges held.</summary>
    public int Price(PartyMember member, int kind, int slot, int enchantment, int mode)
    {
        if (slot == NoSlot)
        {
            return 0;
        }

        var k = kinds[kind];
        var held = member.Items[slot];
        var counts = new int[Kinds];
        // The total includes the enchantment being bought.
        int total = ItemEnchants.Count(member, k, slot, counts) + 1;
        // Out-of-range indexes leave doubles at 0, which prices at 0.
        int doubles = enchantment is >= 0 and < Kinds ? counts[enchantment] + 1 : 0;
        int skill = member.BaseSkillLevel(SkillOf(mode));
        int initial = 0;

        switch (enchantment)
        {
            case Zap:
            {
                int w = 200 * skill;
                // Spells are priced once from the skill: skill 4 makes Zap 800.
                doubles = 1;
                initial = w;
                break;
            }

            case Flamestrike:
            {
                int w = 300 * skill;
                doubles = 1;
                initial = w;
                break;
            }

            case Iceball:
            {
                int w = 400 * skill;
                doubles = 1;
                initial = w;
                break;
            }

            case 3:
            case 4:
            case 5:
                initial = ResistanceWorth(k);
                // A third resistance on an item that already has one fire and one cold costs 4 ×
                // the base.
                doubles = counts[3] + counts[4] + counts[5] + 1;
                break;

            case Hit:
            case Damage:
            case Armor:
                initial = 1000;
                break;

            case Toughness:
                // The kind's price is multiplied by the enchantment total, then doubled per
                // existing toughness enchantment.
                initial = k.Price * total;
                break;

            case Regenerate:
                initial = 10000;
                break;

            case Special:
                initial = 5000;
                break;

            case Recharge:
            {
                int w = RechargeWorth(member, k, held, mode);
                doubles = 1;
                initial = w;
                break;
            }
        }

        int price = 0;
        // The price ends as initial × 2^(doubles − 1). Hit with two already laid: 1000 → 4000.
        for (; doubles > 0; doubles--)
        {
            price = initial;
            initial += initial;
        }

        if ((k.Flags & 16) != 0) // recharging costs less if there's stuff used up
        {
            int most = Most(k.Charges);
            if (most > 0)
            {
                // Holding 3 of 10 charges makes it 30% of the price.
                price = held.Charges * price / most;
            }
        }

        return price;
    }

    /// <summary>Recharge worth: for a charged kind, the missing charges' share of its price; for an item holding a spell, the spell's cost per charge missing below the skill level (at least 1); 0 otherwise.</summary>
    private int RechargeWorth(PartyMember member, ItemKind k, InventoryItem item, int mode)
    {
        int levelOf;
        int Need()
        {
            levelOf = member.BaseSkillLevel(SkillOf(mode));
            // The skill level is treated as at least 1.
            return (levelOf < 1 ? 1 : levelOf) - item.Charges;
        }

        if (k.Spell > 0)
        {
            // The maximum is floored at 1 so the division holds. Price 500 with 4 of 10 charges
            // held gives 6 × 500 / 10 = 300.
            int most = Most(k.Charges) < 1 ? 1 : Most(k.Charges);
            int need = most - item.Charges;
            return (need < 0 ? 0 : need) * k.Price / most;
        }

        if (item.Spell > 0)
        {
            // The per-charge costs match the spell enchantments' base multipliers.
            int cost = item.Spell switch
            {
                FlamestrikeSpell => 300,
                IceballSpell => 400,
                ZapSpell => 200,
                _ => 0,
            };

            int need = Need();
            return cost * (need < 0 ? 0 : need);
        }

        return 0;
    }

    private int ResistanceWorth(ItemKind k)
    {
        if (k.Category != 3)
        {
            return 2500;
        }

        // Weapon kind 5 uses body part 2's share, and an out-of-range part is worth 0.
        int part = k.WeaponKind == 5 ? 2 : k.WeaponKind;
        int share = part >= 0 && part < bodyPartShares.Count ? bodyPartShares[part] : 0;
        // The share is a percentage of 2500, so a share of 40 gives 1000.
        return share * 2500 / 100;
    }

    /// <summary>Lay one enchantment on the item in <paramref name="slot"/>: a spell with charges at the skill level, a capped resistance step, a hit, damage, toughness, armor or regeneration bonus, or a recharge to full.</summary>
    public void Lay(PartyMember member, int slot, int enchantment, int mode)
    {
        var item = member.Items[slot];
        var k = kinds[item.Id];
        int skill = member.BaseSkillLevel(SkillOf(mode));
        switch (enchantment)
        {
            case Zap:
            case Flamestrike:
            case Iceball:
                item.Spell = enchantment switch
                {
                    Zap => ZapSpell,
                    Flamestrike => FlamestrikeSpell,
                    _ => IceballSpell,
                };

                // Charges are set to the base skill level, replacing any held.
                item.Charges = skill;
                break;

            case 3:
                Resist(item, 1);
                break;

            case 4:
                Resist(item, 6);
                break;

            case 5:
                Resist(item, 0);
                break;

            case Hit:
                item.Heft++;
                item.HitBonus++;
                break;

            case Damage:
                // One extra side and +1 bonus: 1d6 becomes 1d7+1.
                item.Damage = item.Damage with { Sides = item.Damage.Sides + 1, Bonus = item.Damage.Bonus + 1 };
                break;

            case Toughness:
                item.Toughness = (short)(item.Toughness + ToughnessStep);
                if (item.Toughness > MostToughness)
                {
                    item.Toughness = MostToughness;
                }

                break;

            case Armor:
                item.ArmorClass++;
                break;

            case Regenerate:
                item.Regeneration++;
                break;

            case Recharge:
                if (k.Spell > 0)
                {
                    int most = Most(k.Charges);
                    if (most > item.Charges)
                    {
                        item.Charges = most;
                    }
                }
                else if (item.Spell > 0 && skill > item.Charges)
                {
                    item.Charges = skill;
                }

                break;
        }

        // Bits 4 and 8 are set after every enchantment, even a recharge that changed nothing.
        item.Flags |= 12;
    }

    private static void Resist(InventoryItem item, int harm)
    {
        byte v = (byte)(item.Resistances[harm] + ResistanceStep);
        // 75 plus a step of 20 clamps to 90.
        item.Resistances[harm] = v > MostResistance ? (byte)MostResistance : v;
    }

    /// <summary>Buy an enchantment: if the price exceeds the hero's gold, <paramref name="button"/> gets the no-gold reply and nothing changes; otherwise the gold is taken and the enchantment laid.</summary>
    public bool Buy(PartyMember member, int slot, int enchantment, int mode, Inventory inventory, Action<int> button)
    {
        // The price is taken from the item's state before the enchantment is laid.
        int price = Price(member, member.Items[slot].Id, slot, enchantment, mode);
        // The test is strictly greater, so gold exactly equal to the price is enough.
        if (price > member.Gold)
        {
            button(NoGold);
            return false;
        }

        inventory.TakeGold(member, -1, price);
        Lay(member, slot, enchantment, mode);
        return true;
    }
}
