using QUAVIRA.Core.Physics;

namespace QUAVIRA.Core.Creatures;

/// <summary>
/// The nth-score write of cSetCreatureScores: case 0..7 → strength, spot,
/// otherAbilities[0], otherAbilities[1] with sleight, sneak,
/// otherAbilities[2], otherAbilities[3] with composure, level. Cases 3 and 6
/// write two names; other values of n write nothing.
/// </summary>
public static class CreatureScores
{
    /// <summary>cSetCreatureScores' eight-slot write.</summary>
    public const int Count = 8;

    /// <summary>
    /// Values of n outside 0 to 7 leave the creature unchanged.
    /// </summary>
    public static void Set(Creature c, int n, short value)
    {
        switch (n)
        {
            case 0:
                c.Strength = value;
                break;
            case 1:
                c.Spot = value;
                break;
            case 2:
                c.OtherAbilities[0] = value;
                break;
            case 3:
                // At creation, Sleight starts equal to OtherAbilities[1], and likewise Composure
                // equals OtherAbilities[3] in case 6.
                c.OtherAbilities[1] = c.Sleight = value;
                break;
            case 4:
                c.Sneak = value;
                break;
            case 5:
                c.OtherAbilities[2] = value;
                break;
            case 6:
                c.OtherAbilities[3] = c.Composure = value;
                break;
            case 7:
                c.Level = value;
                break;
        }
    }
}
