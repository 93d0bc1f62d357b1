namespace QUAVIRA.Core.Fight;

/// <summary>
/// The parts of the world and the other roles the hurt step and the crash damage reach.
/// </summary>
public interface IFightSeams : IFightWorldSeams
{
    /// <summary>The member's weapon test for this target.</summary>
    int MemberWeaponUnfit(int member, int target, int slot);
    /// <summary>Ready the member's weapons for this target.</summary>
    void MemberReadyWeapons(int member, int target);
    /// <summary>The creature's weapon test for this target.</summary>
    int CreatureWeaponUnfit(int mon, int target, int item);
    /// <summary>Ready a creature's weapons for this target.</summary>
    void CreatureReadyWeapons(int mon, int target);
    /// <summary>The trait tables.</summary>
    QUAVIRA.Core.Characters.ITraitQueries Traits { get; }
    /// <summary>An npc reacts to a deed.</summary>
    void NpcReacts(int npc, int by, int act, int argument);
    /// <summary>A member's level in a class.</summary>
    int ClassLevel(int member, int cls);
    /// <summary>The weapon reaches the defender.</summary>
    bool WeaponReaches(int attacker, int defender, int weapon);
    /// <summary>The member's encumbrance.</summary>
    int Encumbrance(int member);
    /// <summary>Reveal a creature hidden in shadow.</summary>
    void RevealFromShadow(int mon, int by);
    /// <summary>Take a rider off a mount.</summary>
    void Dismount(int rider, int mount, int a, int b);
    /// <summary>A kill counted towards a quest.</summary>
    void QuestKill(int victim);
    /// <summary>A kill by a power.</summary>
    void PowerKill(int killer, int victim);
    /// <summary>The npcs leave the creature.</summary>
    void NpcLeavesAll(int mon);
    /// <summary>Heal a creature.</summary>
    void Heal(int mon, int amount);
    /// <summary>Disable a creature for a number of game milliseconds.</summary>
    void Disable(int mon, int ms);
    /// <summary>Petrify a creature; <c>true</c> when it takes.</summary>
    bool Petrify(int mon, int by, int how);
    /// <summary>Deduct a percentage of a creature's mana.</summary>
    void DrainMana(int mon, int percent);
    /// <summary>
    /// Slay a creature, and the report for the slain one and for the slayer.
    /// </summary>
    (SlayLine Target, SlayLine Caster) Slay(int mon, int by, int how);
}
