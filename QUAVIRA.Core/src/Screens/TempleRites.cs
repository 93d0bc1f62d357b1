using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.Items;
using QUAVIRA.Core.Text;

namespace QUAVIRA.Core.Screens;

/// The temple's rites: the price of healing a member, the healing itself and the
/// donation.
public static class TempleRites
{
    /// The petrified state from which a member counts as dead.
    public const int Dead = 3;

    private const int HealedAfflictions = 14; // the affliction counters a rite clears

    private const int LostAbilityWill = 100;
    private const int Abilities = 8;
    private const int SkippedAbility = 5; // left out of the draw, lost on its own
    private const int FifthAbility = 5;
    private const int LeastHitPoints = 10;
    private const int DonationAbility = 7;
    private const int MostDonationAbility = 18;
    private const int WillStep = 10;
    private const int MostWill = 100;
    private const uint Donated = 128u;

    public static int Price(PartyMember member)
    {
        var level = CharacterSheet.ClassLevel(member, 0);
        var a = member.StatusWords.Afflictions;
        // Each missing hit point costs one gold.
        var full = 0;
        if (member.HitPoints < member.MaxHitPoints)
            full += member.MaxHitPoints - member.HitPoints;
        // Poison costs fifty a point, at least fifty, more the shorter its period, and
        // fifty on top.
        if (a[Affliction.PoisonStrength] != 0)
        {
            // The rate has a floor of fifty. This only matters when the strength is below one.
            var rate = 50 * a[Affliction.PoisonStrength] < 50 ? 50 : 50 * a[Affliction.PoisonStrength];
            // The cast to uint turns a negative period into a huge one, which gets the lowest
            // multiplier. A period of 15000 gives 15, so ×3; strength 2 then costs 100×3+50 = 350.
            var time = (uint)a[Affliction.PoisonPeriod] / 1000;
            rate *= time <= 10 ? 4 : time <= 20 ? 3 : time <= 40 ? 2 : 1;
            full += rate + 50;
        }
        if (a[Affliction.Insane] != 0) full += 100 * level;
        if (a[Affliction.Diseased] != 0) full += 100 * level;
        if (a[Affliction.Cursed] != 0)
        {
            // At level 3 the rebirth fee is 175, half is 87, and the floor raises it to 100.
            var curse = Rebirth(level) / 2;
            full += curse < 100 ? 100 : curse; // half the rebirth fee, at least a hundred
        }
        var petrified = member.Petrified;
        // States 1 and 2 cost by level; death costs the rebirth fee, twice past plain death.
        if (petrified is 1 or 2) full += 100 * level + 500;
        else if (petrified >= Dead) full += petrified > Dead ? 2 * Rebirth(level) : Rebirth(level);
        return full;
    }

    /// The raise-dead fee: twenty-five, then twenty-five times one, two and so on for
    /// each level.
    public static int Rebirth(int level)
    {
        // The total is 25 plus 25 times (1+…+level): 25, 50, 100, 175, 275 for levels 0 to 4.
        var total = 25;
        var step = 0;
        for (var n = 0; n < level; ++n) { step += 25; total += step; }
        return total;
    }

    /// Clears every affliction and restores the hit points. A member brought back from
    /// past death may lose an ability against willpower, loses the skipped ability and
    /// up to three maximum hit points; each loss gets its own line. Fatigue is cleared.
    public static void Perform(PartyMember member, GameRandom random, IReadOnlyList<string> texts,
        IReadOnlyList<string> abilities, Action<string> say)
    {
        var maximum = member.MaxHitPoints;
        // Only the first fourteen counters are cleared.
        for (var n = 0; n < HealedAfflictions; ++n) member.StatusWords.Afflictions[n] = 0;
        // Hit points are refilled before any losses. A lowered maximum refills them again below.
        member.HitPoints = maximum;
        var name = member.NameText;
        var report = CFormat.Sprintf(texts[0], name); // conditions cleared
        if (member.Petrified is 1 or 2) report = CFormat.Sprintf(texts[1], name); // brought back
        // This test comes after the brought-back one, so any dead member gets the raised-dead
        // line.
        if (member.Petrified >= Dead) report = CFormat.Sprintf(texts[2], name); // raised dead
        if (member.Petrified > Dead)
        {
            if (random.Next(100) > member.Willpower)
            {
                int which;
                // The draw repeats until it avoids the skipped ability. No ability is taken below
                // one.
                do which = random.Next(Abilities); while (which == SkippedAbility);
                if (member.Abilities[which] > 1)
                {
                    --member.Abilities[which];
                    say(report); // the line so far is told before the next one
                    report = CFormat.Sprintf(texts[3], name, abilities[which]); // lost a point
                }
            }
            // The skipped ability loses a point on every raise from past death, with no draw.
            if (member.Abilities[SkippedAbility] > 1)
            {
                --member.Abilities[SkippedAbility];
                say(report);
                report = CFormat.Sprintf(texts[3], name, abilities[SkippedAbility]);
            }
            // The maximum only drops while above ten, so 11 can still fall to 8.
            if (member.MaxHitPoints > LeastHitPoints)
            {
                var subtract = random.Next(3) + 1;
                member.MaxHitPoints = (short)(member.MaxHitPoints - subtract);
                member.HitPoints = member.MaxHitPoints;
                say(report);
                // texts[5] reads for a loss of two or three, texts[4] for a loss of one.
                report = CFormat.Sprintf(texts[subtract > 1 ? 5 : 4], name, subtract);
            }
        }
        say(report);
        // The petrified state is cleared only after the report, because the report tests it.
        member.Petrified = 0;
        member.Fatigue = 0;
    }

    /// <summary>
    /// With willpower 40 at level 5, the donation costs 2000 plus training's price for ability 7.
    /// </summary>
    public static int DonationPrice(PartyMember member, Training training, int memberNumber)
        => 10 * member.Willpower * CharacterSheet.ClassLevel(member, 0) + training.AbilityPrice(memberNumber, 7);

    public static bool Donate(PartyMember member, int price, Inventory inventory, Action<int> button)
    {
        // Bit 128 allows one donation per member, ever.
        if ((member.TrainingsTaken & Donated) != 0) { button(901); return false; } // donated already
        if (price > member.Gold) { button(900); return false; }
        inventory.TakeGold(member, -1, price);
        // The donation ability, capped at eighteen.
        if (member.Abilities[7] < MostDonationAbility) ++member.Abilities[7];
        // Willpower at 95 becomes 100, not 105.
        var will = member.Willpower + 10;
        member.Willpower = (short)(will > 100 ? 100 : will);
        member.TrainingsTaken |= Donated;
        button(2);
        return true;
    }
}
