namespace QUAVIRA.Core.PartyMovement;

/// <summary>
/// The world reads and random source the fall damage reaches through.
/// </summary>
public interface IFallSeams
{
    /// <summary>The spoke number.</summary>
    int SpokeNumber { get; }

    /// <summary>Roll dice.</summary>
    int Dice(int count, int sides, int bonus);

    /// <summary>The trait tables.</summary>
    QUAVIRA.Core.Characters.ITraitQueries Traits { get; }

    /// <summary>The member's level in a skill.</summary>
    int SkillLevel(int member, int skill);

    /// <summary>Hurt the member; <c>true</c> when the hurt took.</summary>
    bool Hurt(int member, int amount);

    /// <summary>Tell the client the member's fall damage.</summary>
    void Told(int member, int amount);
}
