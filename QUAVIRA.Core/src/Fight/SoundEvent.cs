namespace QUAVIRA.Core.Fight;

/// <summary>
/// A sound on its way out.
/// </summary>
public struct SoundEvent
{
    /// <summary>The creature the animation belongs to.</summary>
    public int Creature;

    /// <summary>The animation sequence the entry belongs to.</summary>
    public int Sequence;

    /// <summary>The time of the scheduling.</summary>
    public int Seen;

    /// <summary>An extra value.</summary>
    public int Extra;

    /// <summary>The sound's list index.</summary>
    public int Sound;
}
