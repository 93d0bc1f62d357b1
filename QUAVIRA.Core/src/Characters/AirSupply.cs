using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.Fight;
using QUAVIRA.Core.Items;
using QUAVIRA.Core.Physics;

namespace QUAVIRA.Core.Characters;

/// <summary>The air and gas pools: maximum, current and the use that spends them.</summary>
public sealed class AirSupply
{
    private readonly CreatureTable _table;
    private readonly Party _party;
    private readonly CharacterSheet _sheet;

    /// <summary>The small air supply item.</summary>
    public const int SmallTank = 213;

    /// <summary>The large air supply item.</summary>
    public const int LargeTank = 221;

    private const int SmallTankAir = 120;
    private const int LargeTankAir = 600;
    /// <summary>
    /// 3000 / 50 caps the swim bonus at 60 breaths.
    /// </summary>
    private const int MostSwimPoints = 3000;
    private const int SwimPointsPerBreath = 50;
    private const int BreathBeyondScore = 10;
    private const int FirstBreathClock = 4000;

    /// <summary>Binds the supply queries to the creature table, party and sheet.</summary>
    public AirSupply(CreatureTable table, Party party, CharacterSheet sheet)
    {
        _table = table;
        _party = party;
        _sheet = sheet;
    }

    /// <summary>A member's maximum air: the score plus ten, then for a party member one breath
    /// for each fifty swim points up to three thousand, plus a hundred and twenty for a worn
    /// small tank and six hundred more for a worn large tank alongside it.</summary>
    public int Max(int mon, int score)
    {
        Creature creature = _table[mon];
        // Max also writes BreathMax and clears AirDamage, for every slot, before anything is
        // returned.
        creature.BreathMax = (short)(score + BreathBeyondScore);
        creature.AirDamage = 0;
        // Slots 6 and up have no party member and get only score + 10.
        if (mon >= 6)
        {
            return creature.BreathMax;
        }

        PartyMember member = _party[mon];
        int swim = member.SkillPoints[19];
        if (swim > MostSwimPoints)
        {
            swim = MostSwimPoints;
        }

        // Worked example: score 20 and 1234 swim points give 30 + 24 = 54. A worn small tank makes
        // that 174, and both tanks make it 774.
        creature.BreathMax = (short)(creature.BreathMax + swim / SwimPointsPerBreath);
        int air = creature.BreathMax;
        int small = Inventory.FindWorn(member, SmallTank);
        // The large tank counts only when a small tank is also worn, here and in Current.
        if (small == -1)
        {
            return air;
        }

        air += SmallTankAir;
        return Inventory.FindWorn(member, LargeTank) == -1 ? air : air + LargeTankAir;
    }

    /// <summary>The current air level as the worn tanks' charges on top of the breath meter.</summary>
    public int Current(int mon)
    {
        int air = _table[mon].Breath;
        if (mon >= 6)
        {
            return air;
        }

        PartyMember member = _party[mon];
        int small = Inventory.FindWorn(member, SmallTank);
        if (small == -1)
        {
            return air;
        }

        air += member.Items[small].Charges;
        int large = Inventory.FindWorn(member, LargeTank);
        return large == -1 ? air : air + member.Items[large].Charges;
    }

    /// <summary>Sets the creature's air maximum and current air from <see cref="Max" /> and
    /// <see cref="Current" />.</summary>
    public void Change(int mon, int score)
    {
        Creature creature = _table[mon];
        creature.AirMax = Max(mon, score);
        creature.Air = Current(mon);
    }

    /// <summary>Spends air: half the cost when the member knows the breath-holding trait, charges
    /// from the worn tanks first and off the breath meter when they are empty.</summary>
    public void Use(int mon, int amount)
    {
        if (_sheet.TraitUsable(mon, (int)Trait.IronLung))
        {
            // Subtracting the rounded-down half keeps the larger half. For example, a cost of 7
            // becomes 4.
            amount -= amount / 2;
        }

        Creature creature = _table[mon];
        // Air drops by the full cost even when the tanks cover it. Breath drops only by what the
        // tanks leave unpaid.
        creature.Air -= amount;
        // The slot check comes first, so slots 6 and up never index the party.
        if (mon < 6 && TanksPayAll(_party[mon], ref amount))
        {
            return;
        }

        // Breath stops at zero, and any cost beyond it is dropped.
        creature.Breath = amount < creature.Breath ? (short)(creature.Breath - amount) : (short)0;
        // AirDamage is cleared only when the breath meter pays part of the cost.
        creature.AirDamage = 0;
    }

    private static bool TanksPayAll(PartyMember member, ref int amount)
    {
        int small = Inventory.FindWorn(member, SmallTank);
        if (small == -1)
        {
            return false;
        }

        // The small tank pays first. The large tank is charged only with what the small one could
        // not cover.
        if (Pay(member.Items[small], ref amount))
        {
            return true;
        }

        int large = Inventory.FindWorn(member, LargeTank);
        return large != -1 && Pay(member.Items[large], ref amount);
    }

    private static bool Pay(InventoryItem tank, ref int amount)
    {
        // A cost equal to the charges empties the tank and falls through with zero left. The next
        // payer then takes nothing.
        if (amount < tank.Charges)
        {
            tank.Charges -= amount;
            return true;
        }

        amount -= tank.Charges;
        tank.Charges = 0;
        return false;
    }

    /// <summary>A full-air clearance: the worn tanks refilled, the air damage cleared, the
    /// first-breath delay set and both air pools at their maximum.</summary>
    public void Refresh(int mon)
    {
        if (mon < 6)
        {
            PartyMember member = _party[mon];
            // Each worn tank is refilled on its own, whether or not the other is worn.
            Fill(member, SmallTank, SmallTankAir);
            Fill(member, LargeTank, LargeTankAir);
        }

        Creature creature = _table[mon];
        creature.AirDamage = 0;
        creature.AirClock = FirstBreathClock;
        // Copies the stored maxima, so Max or Change must already have been run for the current
        // score.
        creature.Breath = creature.BreathMax;
        creature.Air = creature.AirMax;
    }

    private static void Fill(PartyMember member, int kind, int air)
    {
        int item = Inventory.FindWorn(member, kind);
        if (item != -1)
        {
            member.Items[item].Charges = air;
        }
    }
}
