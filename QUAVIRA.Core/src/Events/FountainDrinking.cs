using QUAVIRA.Core.Creatures;

namespace QUAVIRA.Core.Events;

/// Which creature is standing at the fountain being drunk from
/// (fountain.c:388-452).
public sealed class FountainDrinking
{
    private CreatureTable creatures;

    private IReadOnlyList<Fountain> fountains;

    private FountainRules rules;

    private Func<int, uint> tagOf;

    private Func<uint, bool> isFountainProp;

    /// <summary>
    /// PropBit is bit 27 (1 &lt;&lt; 27).
    /// </summary>
    private const uint PropBit = 134_217_728u;

    public FountainDrinking(CreatureTable table,
                            IReadOnlyList<Fountain> fountains,
                            FountainRules rules,
                            Func<int, uint> tagOf,
                            Func<uint, bool> isFountainProp)
    {
        creatures = table;
        this.fountains = fountains;
        this.rules = rules;
        this.tagOf = tagOf;
        this.isFountainProp = isFountainProp;
    }

    /// Returns 0 when one of our fountains carries the tag, -1 when the
    /// creature is not in a drinking action or no fountain carries the tag.
    public int Drink(int mon, uint tag)
    {
        ushort action = creatures[mon].Action;

        // Only a creature in action 0 or 1 may drink.
        if (action != 1 && action != 0)
        {
            return -1;
        }

        for (int i = 0; i < fountains.Count; i++)
        {
            // Only the first fountain with the tag counts. A tag match returns 0 even when the
            // fountain is not a working prop and nothing is drunk.
            uint fountainTag = tagOf(fountains[i].Object);

            if (fountainTag != tag)
            {
                continue;
            }

            // Only a fountain that is a working prop is drunk from.
            if ((fountainTag & PropBit) != 0 && isFountainProp(fountainTag))
            {
                rules.Drink(mon, i);
            }

            return 0;
        }

        return -1;
    }

    /// Count a fountain's recharge timer down (fountain.c:626-641).
    public void Minute(bool rulesHere)
    {
        // Timers count whole minutes, one per call, and stop at 0. Nothing counts down when
        // rulesHere is false.
        if (!rulesHere)
        {
            return;
        }

        foreach (Fountain f in fountains)
        {
            for (int i = 0; i < f.Timer.Length; i++)
            {
                if (f.Timer[i] > 0)
                {
                    f.Timer[i]--;
                }
            }
        }
    }
}
