namespace QUAVIRA.Core.Fight;

/// <summary>
/// The slice of the world the later spell deeds read.
/// </summary>
public interface ISpellLineSeams
{
    /// <summary>The level's area table.</summary>
    QUAVIRA.Core.Physics.ILevelAreas Areas { get; }

    /// <summary>
    /// Tell the client an npc's regard for a member.
    /// </summary>
    void RegardTold(int npc, int member);

    /// <summary>Start a spell effect from the caster to the target.</summary>
    void StartEffect(int caster, int target, int effect);

    /// <summary>A creature's shadow form is undone.</summary>
    void ShadowRestored(int mon);

    /// <summary>The combat log.</summary>
    ICombatLog Log { get; }

    /// <summary>
    /// The place a creature is banished to, <c>null</c> when there is none.
    /// </summary>
    Vec3? BanishPlace(int mon);

    /// <summary>Move a member and his group to the place.</summary>
    void TeleportGroup(int mon, Vec3 to);

    /// <summary>Nothing blocks a body of this size at the place.</summary>
    bool SpaceFree(Vec3 at, float radius, int area);

    /// <summary>
    /// Undo a member's shape change.
    /// </summary>
    void ReverseShape(int member, int shape);

    /// <summary>Apply a shape to a member.</summary>
    MemberVitals ApplyShape(int member, int shape);

    /// <summary>Tell the client a shape change.</summary>
    void ShapeTold(int member);

    /// <summary>A member's model.</summary>
    int MemberModel(int member);

    /// <summary>Set a member's shape model.</summary>
    void ShapeModel(int member, int model);

    /// <summary>
    /// Summon creatures; the count of new creatures.
    /// </summary>
    int SummonCreatures(int caster, int kind, int count, int how);
}
