using System;
using QUAVIRA.Core.Collision;
using QUAVIRA.Core.Physics;

namespace QUAVIRA.Core.Events;

/// <summary>
/// Doors and other brush entities (port of <c>event_EntityMove</c>,
/// doorc.c:32).
/// </summary>
/// <remarks>
/// Turning entities put the rotated matrix in the node and keep the
/// origin at zero; sliding ones the reverse (doorc.c:114).
/// </remarks>
public sealed class DoorMover
{
    /// <summary>ReachedStop1 (ffshared.h, state.c:1668).</summary>
    public const int ReachedFar = unchecked((int)0x80000000);

    /// <summary>ReachedStop2 (ffshared.h, state.c:1668).</summary>
    public const int ReachedNear = 0x40000000;

    /// <summary>EventHandlerReadRegister.</summary>
    public const int Read = 2;

    /// <summary>EventHandlerPlaceEntity.</summary>
    public const int Place = 3;

    /// <summary>EventMoveOpen — away from zero.</summary>
    public const int Open = 1;

    /// <summary>EventMoveClose.</summary>
    public const int Close = 0;

    /// <summary>MoveSlides.</summary>
    private const int Slides = 1;

    /// <summary>MoveTurns.</summary>
    private const int Turns = 2;

    /// <summary>
    /// A whole turn, in the angle lumps' units.
    /// </summary>
    private const float WholeTurn = 1024f;

    /// <summary>
    /// Wraps the angle of an entity that turns round whole turns back
    /// into one turn.
    /// </summary>
    private const int AngleMask = 1023;

    /// <summary>Cast 605. One BSP unit is sixteen world units.</summary>
    private const float BspToWorld = 16f;

    private readonly TrigTables _trig;
    private readonly ClipHullSizes _hulls;
    private readonly IEntityPushSeams _objects;

    /// <param name="trig">The tables the turn matrix is built with.</param>
    /// <param name="hulls">
    /// The clip extents the creatures and the door are swept with — the
    /// same boxes the BSP is compiled to clip a player with.
    /// </param>
    /// <param name="objects">The WorldObject seam the push is done through.</param>
    public DoorMover(TrigTables trig, ClipHullSizes hulls, IEntityPushSeams objects)
    {
        _trig = trig;
        _hulls = hulls;
        _objects = objects;
    }

    /// <summary>
    /// Read, place or advance the brush with this id (doorc.c:32).
    /// </summary>
    public EntityMove Move(BspEntities bsp, int id, float step, int hull, int mode)
    {
        short slot = bsp.Lookup[id];
        // Ids with no entity have a negative slot: the caller gets -1 as flags and nothing is
        // touched.
        if (slot < 0)
        {
            return new EntityMove(-1, 0f, false);
        }

        BspEntity entity = bsp.Entities[slot];
        PlacedModel model = bsp.Models[entity.Model];

        // Read changes nothing. A turning entity reports its angle, and any other entity the
        // origin's component on its axis.
        if (mode == DoorMover.Read)
        {
            return new EntityMove(
                0,
                entity.Type == DoorMover.Turns ? entity.Angle :
                    Get(model.Origin, entity.Axis),
                false);
        }

        if (mode == DoorMover.Place)
        {
            // doorc.c:43-50; entTemp is float, stored and truncated
            if (entity.Type == DoorMover.Turns)
            {
                // The angle keeps its fraction, but the matrix is built from the truncated whole
                // value, so an angle of 100.7 turns the node by 100.
                entity.Angle = step;
                entity.Matrix = Rotate(Mat3.Identity, entity.Axis,
                    X87.Chop(entity.Angle));
                Store(bsp, entity, model);
                return new EntityMove(0, entity.Angle, false);
            }

            // Placing sets the position outright, with no stops checked and nothing pushed.
            model = model with { Origin = With(model.Origin, entity.Axis, step) };
            Store(bsp, entity, model);
            return new EntityMove(0, step, false);
        }

        // doorc.c:52-83.
        int flags = 0;
        bool wraps = false;
        float old;
        float delta;
        if (entity.Type != DoorMover.Turns)
        {
            // doorc.c:57-62
            old = Get(model.Origin, entity.Axis);
            delta = DoorMover.Track(entity.MaxMove, old, step, mode, ref flags);
        }
        else
        {
            // doorc.c:64-81
            old = entity.Angle;
            // A stop of exactly one whole turn, of either sign, means the entity turns round
            // freely. The step is used unclamped and no stop flag is set; the negative stop turns
            // the other way.
            if (entity.MaxMove == DoorMover.WholeTurn)
            {
                wraps = true;
                delta = step;
            }
            else if (entity.MaxMove == -DoorMover.WholeTurn)
            {
                wraps = true;
                delta = -step;
            }
            else
            {
                delta = DoorMover.Track(entity.MaxMove, entity.Angle, step,
                    mode, ref flags);
            }

            // doorc.c:84-93: rounded to the nearest whole unit
            delta = (float)X87.Floor((double)delta + 0.5);
            if (delta == 0f)
            {
                return new EntityMove(flags, 0f, false);
            }
        }

        // doorc.c:96-97.
        PushOutcome outcome = this._objects.Push(
            this.Sweep(bsp, entity, model, delta, hull));
        // A held or stopped push moves nothing and reports the old position; only Stopped raises
        // the stopped result.
        if (outcome is PushOutcome.Held or PushOutcome.Stopped)
        {
            return new EntityMove(flags, old, outcome == PushOutcome.Stopped);
        }
        // MovesAndStops still applies the move below, but reports the entity as stopped.
        bool stopped = outcome == PushOutcome.MovesAndStops;

        if (entity.Type == DoorMover.Turns)
        {
            // doorc.c:151-162
            entity.Angle = (float)(delta + entity.Angle);
            // Wrapping masks the truncated angle into 0-1023: 1020 plus 10 gives 1030 & 1023 = 6,
            // and -5 gives 1019.
            if (wraps)
            {
                entity.Angle = X87.Chop(entity.Angle) & DoorMover.AngleMask;
            }
            entity.Matrix = Rotate(Mat3.Identity, entity.Axis,
                X87.Chop(entity.Angle));

            // A turning entity's placement lives in the matrix, so its origin is kept at zero.
            model = model with { Origin = default };
            Store(bsp, entity, model);
            return new EntityMove(flags, entity.Angle, stopped);
        }

        // doorc.c:126-137
        float moved = delta + old;
        model = model with { Origin = With(model.Origin, entity.Axis, moved) };
        Store(bsp, entity, model);
        return new EntityMove(flags, moved, stopped);
    }

    /// <summary>
    /// The step towards the far or the near stop, clamped at the stop
    /// it reaches, doorc.c:58-91.
    /// </summary>
    private static float Track(float maxMove, float at, float step,
        int mode, ref int flags)
    {
        // A negative far stop lies below zero, so opening steps down and closing steps up.
        bool wayOut = maxMove < 0f;

        if (mode == DoorMover.Open)
        {
            float delta = wayOut ? -step : step;
            double reached = (double)at + delta;
            // The negated compare makes a NaN position count as past the stop. With the far stop
            // at 64, at 60 and a step of 8, 68 is past it, so the far flag is set and 4 is
            // returned.
            bool beyond = wayOut ? !(reached > maxMove) : !(reached < maxMove);

            if (beyond)
            {
                // The flag is assigned, not added, so one call reports at most one stop.
                flags = DoorMover.ReachedFar;
                return (float)((double)maxMove - (double)at);
            }

            return delta;
        }

        if (mode == DoorMover.Close)
        {
            float delta = wayOut ? step : -step;
            double reached = (double)at + delta;
            // At 3, closing by 8 gives -5, which is not above zero, so the near flag is set and -3
            // brings the entity exactly to zero.
            bool beyond = wayOut ? !(0d > reached) : !(0d < reached);

            if (beyond)
            {
                flags = DoorMover.ReachedNear;
                return -at;
            }

            return delta;
        }

        // Any other mode moves nothing and leaves the flags as they were.
        return 0f;
    }

    /// <summary>
    /// What moving the brush by this much would hit and push out
    /// (doorc.c:96-118).
    /// </summary>
    private EntityPush Sweep(BspEntities bsp, BspEntity e,
        PlacedModel model, float delta, int hull)
    {
        HullBox player = _hulls[hull];
        HullBox pad = _hulls.MovePadding;

        // The brush's box is grown by the hull being pushed, then shifted along the axis by the
        // current position.
        Vec3 silhouette1 = Add(player.Mins, model.Mins);
        Vec3 silhouette2 = Add(player.Maxs, model.Maxs);

        float axis = Get(model.Origin, e.Axis);

        // DoorMove, doorc.c:114-116.
        Vec3 bounds1 = With(silhouette1, e.Axis,
            (float)((double)axis + (double)Get(silhouette1, e.Axis)));
        Vec3 bounds2 = With(silhouette2, e.Axis,
            (float)((double)axis + (double)Get(silhouette2, e.Axis)));

        // The box is stretched toward the move only. Origin 10 and a silhouette of -2..5 give
        // 8..15; a delta of 4 makes it 8..19, and a delta of -4 makes it 4..15.
        if (0f < delta)
        {
            // doorc.c:117-120
            bounds2 = With(bounds2, e.Axis,
                (float)((double)delta + (double)Get(bounds2, e.Axis)));
        }
        else
        {
            bounds1 = With(bounds1, e.Axis,
                (float)((double)delta + (double)Get(bounds1, e.Axis)));
        }

        bounds1 = Add(bounds1, pad.Mins);
        bounds2 = Add(bounds2, pad.Maxs);

        // eventsc.c:2718-2723: the door's centre in the world.
        Vec3 extent = new Vec3(
            (float)((model.Maxs.X - model.Mins.X) * 0.5),
            (float)((model.Maxs.Y - model.Mins.Y) * 0.5),
            (float)((model.Maxs.Z - model.Mins.Z) * 0.5));

        // Half the model's extent is added to its mins, then scaled by sixteen from the map
        // origin. Mins 0 and maxs 4 on X put the centre 32 world units past the origin.
        Vec3 modelCenter = Add(model.Mins, extent);

        Vec3 doorCenter = new Vec3(
            (float)(bsp.Origin.X + (float)(modelCenter.X * DoorMover.BspToWorld)),
            (float)(bsp.Origin.Y + (float)(modelCenter.Y * DoorMover.BspToWorld)),
            (float)(bsp.Origin.Z + (float)(modelCenter.Z * DoorMover.BspToWorld)));

        // The turn is built from the truncated delta; only the turning push reads it.
        return new EntityPush(bsp, e, bounds1, bounds2, doorCenter, delta,
            Rotate(Mat3.Identity, e.Axis, X87.Chop(delta)), hull);
    }

    /// <summary>
    /// eventsc.c:3353-3355: the handler's scratch model back in the
    /// node.
    /// </summary>
    private static void Store(BspEntities bsp, BspEntity e,
        PlacedModel model)
    {
        PlacedModel[] node = bsp.Models;
        int at = e.Model;

        // The node's flags are rebuilt from the entity each time: Turns only for a turning entity,
        // and Moves for any positive type.
        node[at] = model with
        {
            Turns = e.Type == DoorMover.Turns,
            Pivot = e.Pivot,
            Turn = e.Matrix,
            Moves = e.Type > 0,
        };
    }

    /// <summary>
    /// TurnX/Y/Z against whichever axis the record carries.
    /// </summary>
    private Mat3 Rotate(Mat3 m, int axis, int angle)
    {
        // An axis outside 0-2 leaves the matrix as it is.
        return axis switch
        {
            0 => _trig.TurnX(m, angle),
            1 => _trig.TurnY(m, angle),
            2 => _trig.TurnZ(m, angle),
            _ => m,
        };
    }

    /// <summary>
    /// The component of a vector on the record's axis.
    /// </summary>
    private static float Get(Vec3 v, int axis) =>
        axis switch
        {
            0 => v.X,
            1 => v.Y,
            _ => v.Z,
        };

    /// <summary>
    /// Any axis other than 0 or 1 means Z, here and in Get.
    /// </summary>
    private static Vec3 With(Vec3 v, int axis, float value) =>
        axis switch
        {
            0 => v with { X = value },
            1 => v with { Y = value },
            _ => v with { Z = value },
        };

    private static Vec3 Add(Vec3 a, Vec3 b) =>
        new((float)((double)a.X + (double)b.X),
            (float)((double)a.Y + (double)b.Y),
            (float)((double)a.Z + (double)b.Z));
}
