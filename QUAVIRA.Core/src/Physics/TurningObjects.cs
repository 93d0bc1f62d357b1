using QUAVIRA.Core.Collision;
using QUAVIRA.Core.World;

namespace QUAVIRA.Core.Physics;

/// <summary>
///   The turning objects lying near a point, found through the grid cells around it, and the
///   checks a move makes against them.
/// </summary>
public sealed class TurningObjects
{
    private ObjectGrid grid;

    /// <summary>
    ///   The most turning objects one look brings back.
    /// </summary>
    private const int MostGathered = 32;

    /// <summary>
    ///   The hull a way is checked in against a turning object, the same one as for the world.
    /// </summary>
    private const int ClippingHull = 1;

    /// <summary>
    ///   The hull layer a point is tested in.
    /// </summary>
    private const int LevelModel = 0;

    /// <summary>
    ///   The leaf contents a ladder has.
    /// </summary>
    private const int LadderContents = -5;

    /// <summary>
    ///   The flags set when no way through was found.
    /// </summary>
    private const byte GaveUp = 1;

    /// <summary>
    ///   How much of a step-up is added to the start in the model, one sixteenth.
    /// </summary>
    private const double LiftToModel = 1.0 / 16.0;

    /// <summary>
    ///   How far ahead along the climber's facing a ladder's support is looked for: sixty four
    ///   world units.
    /// </summary>
    private const float LadderReach = 64f;

    /// <summary>
    ///   What is added to the lift of the climber's way.
    /// </summary>
    private const float LadderLift = 0.33f;

    /// <summary>
    ///   What the lift is multiplied by to give the climbing speed.
    /// </summary>
    private const float LadderSpeedScale = 16000f;

    /// <summary>
    ///   The fastest a creature climbs a ladder.
    /// </summary>
    private const float MostLadderSpeed = 4000f;

    /// <summary>
    ///   The most the lift is counted.
    /// </summary>
    private const float MostLadderSlope = 1f;

    /// <summary>
    ///   Starts over the object grid the turning objects are found in.
    /// </summary>
    public TurningObjects(ObjectGrid grid) => this.grid = grid;

    /// <summary>
    ///   A turning object left out of a look.
    /// </summary>
    public TurningObject? Skip { get; set; }

    /// <summary>
    ///   Whether a point may be entered: it may unless the first turning object near it is solid
    ///   there.
    /// </summary>
    public bool Allows(Vec3 at)
    {
        // Only the first gathered object decides. Gather walks rows, then columns, from the
        // lower-left cell, so that object is the first one parked in that order.
        List<TurningObject> near = Gather(at);
        if (near.Count == 0)
        {
            return true;
        }
        TurningObject object_ = near[0];
        // The contents value is narrowed to short before the compare, so any value whose low 16
        // bits read -2 refuses the point.
        return (short)object_.Model.ContentsAt(object_.ToModel(at), ClippingHull) != -2;
    }

    /// <summary>
    ///   The turning objects parked in the nine grid cells around a point, with none listed twice,
    ///   the skipped one left out and no more than the most gathered.
    /// </summary>
    public List<TurningObject> Gather(Vec3 at)
    {
        List<TurningObject> found = [];
        (int column, int row) = ObjectGrid.CellOf(at);
        for (int across = row - 1; across <= row + 1; across++)
        {
            for (int along = column - 1; along <= column + 1; along++)
            {
                // The grid is 96 by 96 cells. Neighbours past an edge are skipped, so a point on
                // the border gathers from fewer than nine cells.
                if (across is < 0 or >= 96 || along is < 0 or >= 96)
                {
                    continue;
                }
                for (WorldObject? parked = grid.Head(along, across); parked is not null; parked = parked.GridNext)
                {
                    TurningObject? object_ = parked.Turning;
                    // Once 32 objects are held, later ones are dropped without notice, however
                    // close they lie.
                    if (object_ is not null && object_ != Skip && !found.Contains(object_) && found.Count < MostGathered)
                    {
                        found.Add(object_);
                    }
                }
            }
        }
        return found;
    }

    /// <summary>
    ///   A clip's end checked against each turning object near it: the way is moved or slid
    ///   through the object's model, and where it ends outside the model's free space a free spot
    ///   near it, or the start, is taken. Null where no turning object lies near.
    /// </summary>
    /// <param name="flags">The flags the world clip already reported, added to.</param>
    public TurningPass? Pass(WorldClip clip, Vec3 from, Vec3 start, Vec3 to, float stepUp,
        bool slides, byte flags, SlideRules rules)
    {
        // Objects are gathered around the destination, not the start.
        List<TurningObject> found = Gather(to);
        if (found.Count == 0)
        {
            return null;
        }
        foreach (TurningObject object_ in found)
        {
            BspMover model = object_.Model.Mover;
            Vec3 entrance = object_.ToModel(start);
            // Each object maps the current `to`, which earlier objects may already have moved. The
            // order of the list therefore changes the end.
            Vec3 ahead = object_.ToModel(to);
            if (stepUp != 0.0f)
            {
                Vec3 last = object_.ToModel(from);
                Vec3 raised = entrance;
                // The start rises by a sixteenth of the step-up in model space. A step-up of 64
                // lifts it 4 units.
                raised.Y = (float)(stepUp * LiftToModel + entrance.Y);
                entrance = raised;
                // The lift is itself a move from the previous point, so the model's ceiling can
                // cut it short.
                entrance = clip.MoveIn(model, last, entrance, ClippingHull).End;
            }
            // A near-zero way leaves `to` and the flags untouched for this object.
            if (!VectorMath.IsAboutZero(VectorMath.Delta(entrance, ahead)))
            {
                if (slides)
                {
                    SlideResult way = clip.SlideIn(model, entrance, ahead, rules, ClippingHull);
                    flags |= (byte)way.Flags;
                    ahead = way.To;
                }
                else
                {
                    MoveResult way = clip.MoveIn(model, entrance, ahead, ClippingHull);
                    flags |= (byte)way.Flags;
                    ahead = way.End;
                }
                if (HullQueries.IsValidPoint(model.Hull, LevelModel, ahead))
                {
                    to = object_.ToWorld(ahead);
                }
                else
                {
                    // This assignment replaces every flag gathered so far rather than adding to
                    // them.
                    flags = GaveUp;
                    Vec3? freeSpace = object_.FindFreeSpace(object_.ToWorld(ahead));
                    // Where no free space is found, the end falls back to the pre-move point.
                    to = freeSpace ?? WorldClip.BackToStart(from);
                }
            }
        }
        // The floor is whatever the last noted hit left, which may come from the world clip.
        return new TurningPass(to, flags, clip.Floor);
    }

    /// <summary>
    ///   The speed a creature climbs at where a turning object near it holds a ladder at its old
    ///   position and something stands ahead along its facing: zero where it cannot move or does
    ///   not rise, null where no object holds it.
    /// </summary>
    public float? LadderSpeed(WorldClip clip, Creature climber, Vec3 oldPosition)
    {
        foreach (TurningObject object_ in Gather(climber.Position))
        {
            BspMover model = object_.Model.Mover;
            Vec3 last = object_.ToModel(oldPosition);
            // Only an object whose leaf at the old position holds ladder contents is tested.
            if (model.Hull.LeafContents[object_.Model.ContentsAt(last, LevelModel)] != LadderContents)
            {
                continue;
            }
            Vec3 top = object_.ToModel(VectorMath.Sum(
                VectorMath.Scale(climber.Facing, LadderReach), oldPosition));
            MoveResult way = clip.MoveIn(model, last, top, ClippingHull);
            // A free look ahead passes this object by and goes on to the next.
            if (way.Flags != Collision.MoveFlags.None)
            {
                way = clip.MoveIn(model, last, object_.ToModel(climber.Position), ClippingHull);
                // A free path from the old position to the current one in the model gives zero
                // speed.
                if (way.Flags == Collision.MoveFlags.None)
                {
                    return 0.0f;
                }
                Vec3 normal = VectorMath.Normalized(VectorMath.Delta(oldPosition, climber.Position));
                // The speed is the vertical part of the move direction plus 0.33, capped at 1,
                // times 16000, capped at 4000. A direction with Y -0.2 gives 0.13 and 2080. A flat
                // move gives 0.33 and 5280, which is capped at 4000. Any lift above 0.25 reaches
                // the cap.
                float lift = normal.Y + LadderLift;
                if (X87.BitsAbove(lift, MostLadderSlope))
                {
                    lift = MostLadderSlope;
                }
                // A lift of zero or less, as in a move descending with Y at -0.33 or below, yields
                // zero.
                if (X87.AboveOrEqual(0.0, lift))
                {
                    return 0.0f;
                }
                float speed = (float)(lift * (double)LadderSpeedScale);
                return X87.BitsAbove(speed, MostLadderSpeed) ? MostLadderSpeed : speed;
            }
        }
        return null;
    }
}
