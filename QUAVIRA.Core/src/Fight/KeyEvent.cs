namespace QUAVIRA.Core.Fight;

/// <summary>
/// A keyed animation event on its way out.
/// </summary>
public struct KeyEvent
{
    /// <summary>The creature the animation belongs to.</summary>
    public int Creature;

    /// <summary>An extra value.</summary>
    public int Extra;

    /// <summary>The animation sequence the entry belongs to.</summary>
    public int Sequence;

    /// <summary>The delay.</summary>
    public int Delay;

    /// <summary>The time of the scheduling.</summary>
    public int Seen;

    /// <summary>The kind of entry.</summary>
    public int Kind;

    /// <summary>The item.</summary>
    public int Item;

    /// <summary>The part.</summary>
    public int Part;

    /// <summary>The sound.</summary>
    public int Sound;
}
