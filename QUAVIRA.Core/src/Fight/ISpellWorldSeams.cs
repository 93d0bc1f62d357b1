namespace QUAVIRA.Core.Fight;

/// <summary>
/// The slice of the world the spell handlers reach through among themselves.
/// </summary>
public interface ISpellWorldSeams
{
    /// <summary>Pry a target open.</summary>
    void PryTheBox(int caster, int target, int skill, int how);

    /// <summary>Read the target's mind.</summary>
    void ReadMind(int caster, int target);

    /// <summary>The creature definition exists.</summary>
    bool CreatureExists(int kind);

    /// <summary>Start an effect from the caster to the target.</summary>
    void StartEffect(int caster, int target, int effect);

    /// <summary>Tell the client a creature was polymorphed.</summary>
    void PolymorphTold(int mon, int kind, int effect);

    /// <summary>Tell the client a creature joined with the spirit.</summary>
    void SpiritJoinTold(int mon);

    /// <summary>Tell the client a member's light.</summary>
    void LightTold(int member);

    /// <summary>Tell the client a member's spirit eye.</summary>
    void SpiritEyeTold(int member);

    /// <summary>Tell the client a member's gold.</summary>
    void GoldTold(int member, int amount);

    /// <summary>Tell the client a creature's state.</summary>
    void StateTold(int mon);

    /// <summary>The combat log.</summary>
    ICombatLog Log { get; }
}
