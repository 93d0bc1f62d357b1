using QUAVIRA.Core.Events;
using QUAVIRA.Core.Physics;
using QUAVIRA.Core.World;

namespace QUAVIRA.Core.Composition;

/// <summary>The shell's scripted-walk <see cref="IDoorPushSeams"/>: a clip
/// that skips one model, pushed objects carried along by the
/// <see cref="ObjectCollider"/>, the pusher filed in and out of the object
/// grid, and the pushing creature's riders seated through
/// <see cref="SeatRiders"/>.</summary>
public sealed class WalkDoorPush : IDoorPushSeams
{
    private const float NoStepUp = 0f;

    private readonly WorldClip _clip;
    private readonly ObjectCollider _collider;
    private readonly ObjectWorld _world;
    private readonly TerrainRegistry _registry;
    private readonly List<WorldObject> _pushList;

    public WalkDoorPush(WorldClip clip, ObjectCollider collider, ObjectWorld world, TerrainRegistry registry, List<WorldObject> pushList)
    {
        _clip = clip;
        _collider = collider;
        _world = world;
        _registry = registry;
        _pushList = pushList;
    }

    /// <summary>The mount branch seats the riders on the creature.</summary>
    public Action<int, int> SeatRiders { get; set; }

    /// <summary>Clips the move with the given model skipped, restoring the
    /// previously skipped model afterwards.</summary>
    public ClipResult Clip(Vec3 from, Vec3 to, int skipModel)
    {
        // The previous skip is kept and put back in finally, so a throwing clip or an outer
        // caller's own skip is not left overwritten.
        int skipped = _clip.SkippedModel;
        _clip.SkippedModel = skipModel;

        try
        {
            // NoStepUp keeps the pushed move from stepping up onto anything.
            return _clip.Clip(from, to, false, NoStepUp, default, false);
        }
        finally
        {
            _clip.SkippedModel = skipped;
        }
    }

    public int Stop(WorldObject moving, Vec3 baseBefore)
    {
        return _collider.Stop(moving, baseBefore, false);
    }

    public void AddToPushList(WorldObject o)
    {
        // Guards against duplicates, so an object pushed several times in one walk is listed once;
        // the check is a linear scan of the list.
        if (!_pushList.Contains(o))
        {
            _pushList.Add(o);
        }
    }

    public void Unfile(WorldObject o, Vec3 at)
    {
        _world.Grid.Remove(o, at);
    }

    public void SetBase(WorldObject o, Vec3 at)
    {
        o.SetCollisionBase(at);
    }

    public void File(WorldObject o, Vec3 at)
    {
        _world.Grid.Add(o, at);
    }

    public void MoveOnTerrain(WorldObject o, Vec3 at)
    {
        _registry.Move(o, at);
    }

    public void Mount(int slot)
    {
        // Does nothing until SeatRiders is set. The slot indexes CreatureObjects and must hold a
        // creature object.
        SeatRiders?.Invoke(slot, (int)_world.CreatureObjects[slot].Creature.Mount);
    }
}
