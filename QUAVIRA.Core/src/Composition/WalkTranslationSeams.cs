/*
 * Connects BspTranslation to the walk: area origins and open-space tests come from the level,
 * creatures are moved in the object grid, and frame sync, riders and sky reset are forwarded.
 */
using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.Events;
using QUAVIRA.Core.Physics;
using QUAVIRA.Core.World;

namespace QUAVIRA.Core.Composition;

/// <summary>
/// <see cref="BspTranslation"/>'s handshake wired to this walk's grids and renderer.
/// </summary>
public sealed class WalkTranslationSeams(WalkLevel level, ObjectWorld world, FrameSteps frame, Action resetSky)
    : IBspTranslationSeams
{
    public ILevelAreas Areas => level;

    public Vec3 Origin(int bsp) => level.Area(bsp).Offset;

    /// <summary>
    /// The openness test is the given area's IsOpenAt, so space is judged in that area.
    /// </summary>
    public bool FindValidSpace(int bsp, Vec3 point, int radius, out Vec3 offset) =>
        BspTranslation.FindValidSpace(point, radius, out offset, level.Area(bsp).IsOpenAt);

    /// <summary>
    /// Both grid calls read the creature's position at call time, so their order around a move
    /// matters.
    /// </summary>
    public void LeaveGrid(int creature) =>
        world.Grid.Remove(world.CreatureObjects[creature], world.CreatureObjects[creature].Creature.Position);

    public void EnterGrid(int creature) =>
        world.Grid.Add(world.CreatureObjects[creature], world.CreatureObjects[creature].Creature.Position);

    public void PlaceCollisionBase(int creature) =>
        world.CreatureObjects[creature].SetCollisionBase(world.CreatureObjects[creature].Creature.Position);

    public void SyncCreatureObject(int creature) => frame.SyncCreatureObject(creature);

    public Action<int, int> SeatRiders { get; set; }

    /// <summary>
    /// Passes the creature and its Mount as an int; nothing happens while SeatRiders is unset.
    /// </summary>
    public void Mount(int creature) => SeatRiders?.Invoke(creature, (int)world.CreatureObjects[creature].Creature.Mount);

    public void ResetSky() => resetSky();

    public void TellTranslate(int creature) { }
}
