using QUAVIRA.Core.World;

namespace QUAVIRA.Core.Physics;

/// <summary>The terrain sweep for unowned physics objects: props and items in the
/// terrain object list that still need to settle are handed to the mover.</summary>
public sealed class LooseObjects
{
    private readonly ObjectWorld world;
    private readonly Func<(int From, int To)> slots;
    private readonly List<WorldObject> pushList;
    private readonly ILooseObjectSeams seams;

    /// <summary>
    /// Bits of ObjectFlags. WalkingAndPhysics and PhysicsOnly are move modes, not flags.
    /// </summary>
    private const byte Held = 1;
    private const byte Fixed = 8;
    private const byte SkipOnce = 16;
    private const byte Moved = 64;
    private const byte WalkingAndPhysics = 3;
    private const byte PhysicsOnly = 2;
    private const float ItemProbe = -128f;
    private const double ItemClear = 2d;
    private const double PropProbe = -16d;
    private const double PropPushed = 0.5;

    public LooseObjects(ObjectWorld world, Func<(int From, int To)> slots,
        List<WorldObject> pushList, ILooseObjectSeams seams)
    {
        this.world = world;
        this.slots = slots;
        this.pushList = pushList;
        this.seams = seams;
    }

    /// <summary>The props. One marked to skip once only loses that mark; a fixed one
    /// is left alone. Any other with mass that falls, is in a liquid or stands at
    /// least 1 above the ground below is moved, and kept in the push list while it
    /// moves more than 0.5; its moved flag is then cleared.</summary>
    public void Props()
    {
        // From is inclusive and To exclusive; an empty range does nothing.
        for (var i = slots().From; i < slots().To; i++)
        {
            if (world.TerrainObjects.GetValueOrDefault(i) is not WorldObject obj
                || !new ObjectRef(obj.ObjectTag).IsProp)
            {
                continue;
            }

            if ((obj.ObjectFlags & SkipOnce) != 0)
            {
                // 239 is every bit but SkipOnce (16), so only that mark is cleared and the prop is
                // neither moved nor has its moved flag cleared.
                obj.ObjectFlags &= 239;
                continue;
            }

            if ((obj.ObjectFlags & Fixed) != 0)
            {
                continue;
            }

            var swims = (obj.State & PhysicsState.InLiquid) != 0;
            // A prop with zero mass is never moved but still has its moved flag cleared below.
            if (!IsZero(obj.PropMass)
                && NeedsMove(obj, swims, PropProbe, d => !X87.Above(1d, d)))
            {
                // Position before the move, to measure how far the mover carried the prop.
                var mark = obj.Position;
                seams.Move(Request(obj));
                // More than 0.5 keeps the prop in the push list once, without duplicates; 0.5 or
                // less takes it out.
                if (X87.Above(QUAVIRA.Core.PartyMovement.PartyOrders.Distance(obj.Position, mark), PropPushed))
                {
                    if (!pushList.Contains(obj))
                    {
                        pushList.Add(obj);
                    }
                }
                else
                {
                    pushList.Remove(obj);
                }

                // Runs after every prop move, with the list as just updated.
                seams.PushedExtensions(pushList);
            }

            // 191 is every bit but Moved (64); cleared whether or not the prop moved.
            obj.ObjectFlags &= 191;
        }
    }

    /// <summary>The items that are not held. One that falls, or stands at least 2
    /// above the ground below, is moved; its moved flag is then cleared.</summary>
    public void Items()
    {
        for (var i = slots().From; i < slots().To; i++)
        {
            var item = world.TerrainObjects.GetValueOrDefault(i);
            if (item == null
                || !new ObjectRef(item.ObjectTag).IsItem
                || (item.ObjectFlags & Held) != 0)
            {
                continue;
            }

            // Items never count as in liquid; the probe reaches 128 down and they move at a rise
            // of 2 or more.
            if (NeedsMove(item, alwaysMove: false, ItemProbe, d => X87.AboveOrEqual(d, ItemClear)))
            {
                seams.Move(Request(item));
            }

            item.ObjectFlags &= 191;
        }
    }

    private bool NeedsMove(WorldObject o, bool alwaysMove, double probeY,
        Func<double, bool> rises)
    {
        // A nonzero fall time or alwaysMove skips the ground probe.
        if (!IsZero(o.FallTime) || alwaysMove) return true;
        var probe = o.Position;
        // The probe drops straight down by probeY, which is negative; X and Z stay.
        probe.Y = (float)(o.Position.Y + probeY);
        var clip = seams.Clip(o.Position, probe);
        // The rise is the gap, at double width, between the object and where the downward clip
        // stopped.
        return rises(X87.Abs((double)o.Position.Y - (double)clip.Y));
    }

    /// <summary>
    /// An object already marked moved gets physics only (2), any other walking and physics (3).
    /// </summary>
    private static MoveRequest Request(WorldObject o) => new()
    {
        OldPosition = o.Position,
        Object = o,
        Radius = 0f,
        Mode = (o.ObjectFlags & Moved) != 0 ? PhysicsOnly : WalkingAndPhysics,
    };

    private static bool IsZero(float value) => value == 0f;
}
