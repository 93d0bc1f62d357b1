using QUAVIRA.Content.Saves;
using QUAVIRA.Core.Events;
using QUAVIRA.Core.Items;
using QUAVIRA.Core.Physics;
using QUAVIRA.Core.World;

namespace QUAVIRA.Runner.Walk;

/// <summary>The segment's events' prop states: <see cref="Restore"/> applies the
/// switches that start on and the saved switch and trap prop states to the
/// placed bodies, and <see cref="Switches"/> and <see cref="Traps"/> read those
/// states back out for a save.</summary>
public static class SegmentProps
{
    /// <summary>The placed prop body an object key names, or none.</summary>
    private static WorldObject? Body(EventWorld world, int id) =>
        world.Objects.TerrainObjects.GetValueOrDefault(ObjectRef.Of(world.Ids.TagOrNone(id)).Index);

    /// <summary>The switch props a save stores: each switch whose body has a frame
    /// other than zero or hidden polygon groups, with its frame and groups 1 to 3.</summary>
    public static IReadOnlyList<SavedSwitchProp> Switches(EventWorld world)
    {
        var props = new List<SavedSwitchProp>();
        // The first switch entry is always passed over, here and in Restore.
        foreach (var switch_ in world.Switches.Skip(1))
        {
            var body = Body(world, switch_.ObjectId);
            if (body == null) continue;
            // Group 0 is never saved and stays 0. Only groups 1 to 3 are copied, and only as far
            // as the body has them.
            var hidden = new byte[4];
            var overridden = Math.Min(hidden.Length, body.PolygonGroups.Length);
            for (var group = 1; group < overridden; group++) hidden[group] = body.PolygonGroups[group];
            var hidesPolygons = (short)(hidden.Any(h => h != 0) ? 1 : 0);
            var frame = (short)body.Frame;
            // A switch at frame 0 with no hidden groups isn't stored, so on restore it keeps what
            // Restore's first pass gave it.
            if (frame != 0 || hidesPolygons != 0)
                props.Add(new SavedSwitchProp(switch_.ObjectId, hidesPolygons, frame, hidden));
        }
        return props;
    }

    /// <summary>The trap props a save stores: each trap's body frame, and whether
    /// its polygon group 1 is cleared, kept when either is set.</summary>
    public static IReadOnlyList<SavedTrapProp> Traps(EventWorld world, IEnumerable<Trap> traps)
    {
        var props = new List<SavedTrapProp>();
        foreach (var trap in traps)
        {
            var body = Body(world, trap.ObjectId);
            if (body == null) continue;
            // Hidden is 1 when group 1 is 0, or when the body has no group 1 at all. Restore
            // writes that 0 back.
            var hidden = body.PolygonGroups.ElementAtOrDefault(1) == 0 ? 1 : 0;
            var frame = (short)body.Frame;
            if (frame != 0 || hidden != 0) props.Add(new SavedTrapProp(trap.ObjectId, frame, hidden));
        }
        return props;
    }

    /// <summary>
    /// Order matters: initial switch states come first, then saved switch props, then trap props. A
    /// later pass overwrites an earlier one on the same body.
    /// </summary>
    public static void Restore(EventWorld world, SegmentEvents saved)
    {
        foreach (var switch_ in world.Switches.Skip(1))
        {
            // A switch with object id 0 names no body.
            if (!switch_.InitiallyOn || switch_.ObjectId == 0) continue;
            var tag = ObjectRef.Of(world.Ids.TagOrNone(switch_.ObjectId));
            // Only bodies whose tag is a prop are set.
            if (!tag.IsProp || Body(world, switch_.ObjectId) is not { } body) continue;
            // An AtLast switch starts at the last frame of its first sequence.
            if ((switch_.Flags & SwitchFlags.AtLast) != 0 && body.Sequences.Count > 0)
                body.Frame = body.Sequences[0].Last;
            if ((switch_.Flags & SwitchFlags.GroupsHiding) != 0) body.SetPolygonGroup(1, 1);
        }
        foreach (var prop in saved.SwitchProps)
        {
            if (Body(world, prop.ObjectId) is not { } body) continue;
            body.Frame = prop.Frame;
            // Saved groups are only ever set hidden, never cleared, and group 0 is ignored.
            for (var group = 1; prop.HidesPolygons != 0 && group < prop.Hidden.Count; group++)
                if (prop.Hidden[group] != 0) body.SetPolygonGroup(group, 1);
        }
        foreach (var prop in saved.TrapProps)
        {
            if (Body(world, prop.ObjectId) is not { } body) continue;
            body.Frame = prop.Frame;
            if (prop.Hidden != 0) body.SetPolygonGroup(1, 0);
        }
    }

}
