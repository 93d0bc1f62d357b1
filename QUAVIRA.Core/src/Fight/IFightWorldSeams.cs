namespace QUAVIRA.Core.Fight;

/// <summary>
/// The views into the world and the other roles the fight area reaches through.
/// </summary>
public interface IFightWorldSeams
{
    /// <summary>The animation table.</summary>
    QUAVIRA.Core.Creatures.IAnimationSets Animations { get; }

    /// <summary>Start a scene object's play sequence and tell the client.</summary>
    void SceneAnimationTold(QUAVIRA.Core.Physics.WorldObject o, short sequence);

    /// <summary>A creature sound by kind.</summary>
    int CreatureSound(int mon, int kind);

    /// <summary>Play a creature sound at this creature.</summary>
    void Sound(int sound, int mon);

    /// <summary>The combat log.</summary>
    ICombatLog Log { get; }

    /// <summary>A member's item breaks.</summary>
    void BreakItem(int member, int slot);

    /// <summary>Tell the client a creature's state.</summary>
    void StateTold(int mon);

    /// <summary>Tell the client a member's skill.</summary>
    void SkillTold(int member, int skill);

    /// <summary>The splatter of damage above a member.</summary>
    void Splatter(int member, int amount);

    /// <summary>A combat effect between attacker and victim.</summary>
    void CombatEffect(int attacker, int victim, int effect, int argument);

    /// <summary>Tell the client the member's latch.</summary>
    void LatchTold(int member);

    /// <summary>Tell the client the member's score.</summary>
    void ScoreTold(int member);

    /// <summary>Drop a treasure from a dead creature.</summary>
    void DropTreasure(int treasure, int mon);

    /// <summary>The level ground.</summary>
    QUAVIRA.Core.Physics.IGround Ground { get; }

    /// <summary>A member's wound sound.</summary>
    void MemberWoundSound(int member, int hurt);

    /// <summary>A player's index.</summary>
    int PlayerIndex(int player);

    /// <summary>A creature regrew an item, tell everybody.</summary>
    void RegrowItem(int mon);
}
