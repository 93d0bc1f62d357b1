using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.Encounters;
using QUAVIRA.Core.Events;
using QUAVIRA.Core.Fight;
using QUAVIRA.Core.Physics;
using QUAVIRA.Core.World;

namespace QUAVIRA.Core.Composition;

/// <summary>The <c>Summon</c> chain wired against the walk core.</summary>
public sealed class WalkSummonSeams(
    WalkLevel level, ObjectWorld world, CreatureTable table, WalkCreatureSeams creatures, IGround ground,
    Func<int, int, Vec3, Vec3, int, int, int> makeCreature) : ISummonSeams
{
    // 'CREA_RECREATE_FLAG_CREATE_NEW_SLOT'.
    private const int SummonFlags = 16;

    // The goal's room query with the summon's own footprint: anything that blocks or bins, PCs included.
    private readonly WalkObjectSpaceSeams _space = new(level, WalkObjectSpaceSeams.InPlay);

    /// <summary>
    /// Interiors are area indices shifted up by one, so area 0 is interior 1. CanSee undoes the
    /// shift.
    /// </summary>
    public int InteriorAt(Vec3 at) => level.AreaAt(at) + 1;

    public IGround Ground => ground;

    public bool SpaceFree(Vec3 at, float radius, int interior) =>
        ObjectSpace.IsFree(at, radius, interior, world.Grid, table, _space);

    /// <summary>
    /// Reports water as 1 and dry ground as 0.
    /// </summary>
    public int WaterAt(Vec3 at) => creatures.IsWater(at, -1) ? 1 : 0;

    public bool CanSee(int interior, Vec3 from, Vec3 to) => creatures.CanSeeOpen(interior - 1, from, to);

    /// <summary>
    /// Passes slot -1 where RecreateCreature passes an existing slot; both use the same flags.
    /// </summary>
    public int CreateCreature(int kind, Vec3 at, Vec3 angles) => makeCreature(-1, kind, at, angles, -1, SummonFlags);

    public int RecreateCreature(int slot, int kind, Vec3 at, Vec3 angles) => makeCreature(slot, kind, at, angles, -1, SummonFlags);

    // A freshly materialised monster opens no conversation.
    public void Greet(int mon) { }

    /// <summary>
    /// Does nothing when Holds is unset or yields null.
    /// </summary>
    public void DropHoldTrigger(int mon) => Holds?.Invoke()?.Remove(mon);

    public Func<HoldTriggers> Holds { get; set; }

    public void CreatureTold(int mon, int caster) { }
}
