namespace QUAVIRA.Core.Fight;

/// <summary>
/// A missile release on its way out.
/// </summary>
public struct MissileEvent
{
    /// <summary>The creature the animation belongs to.</summary>
    public int Creature;

    /// <summary>The animation sequence the entry belongs to.</summary>
    public int Sequence;

    /// <summary>The time of the scheduling.</summary>
    public int Seen;

    /// <summary>The target.</summary>
    public int Target;

    /// <summary>The hand that lets go.</summary>
    public int Hand;

    /// <summary>The kind of release.</summary>
    public int Kind;

    /// <summary>The tracking flag.</summary>
    public int Tracking;

    /// <summary>The thrown word.</summary>
    public int ThrownWord;

    /// <summary>The weapon.</summary>
    public int Weapon;

    /// <summary>The ammunition.</summary>
    public int Ammunition;

    /// <summary>The ammunition stack's slot.</summary>
    public int Slot;

    /// <summary>The parry.</summary>
    public int Parry;

    /// <summary>The accuracy bonus.</summary>
    public int AccuracyBonus;

    /// <summary>The heft.</summary>
    public int Heft;

    /// <summary>The missile effect dice count.</summary>
    public int DiceCount;

    /// <summary>The missile effect dice sides.</summary>
    public int DiceSides;

    /// <summary>The missile effect dice bonus.</summary>
    public int DiceBonus;

    /// <summary>The missile speed.</summary>
    public float Speed;
}
