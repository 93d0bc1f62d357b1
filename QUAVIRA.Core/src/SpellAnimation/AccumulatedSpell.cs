namespace QUAVIRA.Core.SpellAnimation;

/// <summary>
/// A damage-over-time and affliction-over-time container off EFFECTS.CPP:4511-4750
/// (AccumulatedSpell.*): one container per (owner, target, spell) triple carrying an amount and
/// a bitmask of ready damage events.
/// </summary>
public sealed class AccumulatedSpell
{
    public int Owner;
    public int Target;
    public int Spell;
    public float Amount;
    /// <summary>
    /// One bit per GameEvent value. Values of 31 or more do not fit in an int mask.
    /// </summary>
    public int Afflictions;                                               // mask of 1 << (int)GameEvent
    public int Clock;
    public int Idle;

    /// <summary>
    /// Copies all seven fields. A new field must be added here too, or copies will drop it.
    /// </summary>
    public void CopyFrom(AccumulatedSpell other)
    {
        (Owner, Target, Spell, Amount, Afflictions, Clock, Idle) =
            (other.Owner, other.Target, other.Spell, other.Amount, other.Afflictions,
                other.Clock, other.Idle);
    }
}
