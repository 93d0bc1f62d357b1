namespace QUAVIRA.Core.Fight;

/// <summary>
/// The damage steps: hurting a victim, the vampiric drain and the kill's experience
/// sharing.
/// </summary>
public interface IDamageSteps
{
    /// <summary>Hurt a victim.</summary>
    int Hurt(int victim, int amount, int attacker, int sound, int kind);

    /// <summary>Drain a vampiric blow's points back to the attacker.</summary>
    void SuckBlood(int attacker, int victim, int amount);

    /// <summary>Share the kill's experience.</summary>
    void ShareExperience(int victim, int killer);
}
