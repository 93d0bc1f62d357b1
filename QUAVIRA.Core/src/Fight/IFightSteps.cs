namespace QUAVIRA.Core.Fight;

/// <summary>
/// The first layer the hurt step stands on: a member hurt by a creature, the special
/// attacks and the combat line notice.
/// </summary>
public interface IFightSteps
{
    /// <summary>
    /// A member takes damage from a creature. <c>true</c> when anything fires.
    /// </summary>
    bool Hurt(int victim, int amount, int attacker, int sound, int kind);

    /// <summary>
    /// The special attacks of a blow.
    /// </summary>
    void SpecialAttacks(int victim, int attacker, int weapon, int extra);

    /// <summary>The hurt wrote the combat line this time.</summary>
    bool HurtWroteLine();
}
