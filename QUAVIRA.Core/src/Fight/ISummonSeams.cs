namespace QUAVIRA.Core.Fight;

/// <summary>
/// The world and caller reads the summon helper reaches through.
/// </summary>
public interface ISummonSeams
{
    /// <summary>The interior at a place.</summary>
    int InteriorAt(Vec3 at);

    /// <summary>The level ground.</summary>
    QUAVIRA.Core.Physics.IGround Ground { get; }

    /// <summary>Nothing blocks a creature of this size at the place.</summary>
    bool SpaceFree(Vec3 at, float radius, int interior);

    /// <summary>The water at a place.</summary>
    int WaterAt(Vec3 at);

    /// <summary>One point can be seen from the other.</summary>
    bool CanSee(int interior, Vec3 from, Vec3 to);

    /// <summary>Spawn a creature at a point and angle.</summary>
    int CreateCreature(int kind, Vec3 at, Vec3 angles);

    /// <summary>
    /// Respawn an existing slot with a kind, place and angle.
    /// </summary>
    int RecreateCreature(int slot, int kind, Vec3 at, Vec3 angles);

    /// <summary>Greet a creature.</summary>
    void Greet(int mon);

    /// <summary>Drop the hold trigger on a creature.</summary>
    void DropHoldTrigger(int mon);

    /// <summary>Tell the client a creature, the caster and the slot.</summary>
    void CreatureTold(int mon, int caster);
}
