using QUAVIRA.Core.Collision;
using QUAVIRA.Core.Physics;
using QUAVIRA.Core.World;

namespace QUAVIRA.Core.Composition;

/// <summary>
/// A spell's seek over the object grid: the walk from the caster to its aim, and at each step
/// the scan of the nine cells about the point.
/// </summary>
public static class SpellSight
{
    /// <summary>
    /// A bit in a creature's AiFlags; Target refuses any creature carrying it.
    /// </summary>
    private const int DoNotSeekFlag = 0x200000;

    /// <summary>
    /// Clips the segment to the level first, then walks it.
    /// </summary>
    public static int Trace(ObjectGrid grid, WorldObject caster, Vec3 from, ref Vec3 to, LevelLine clip)
    {
        // The clip may move `to`, and the walk then runs only to the clipped end.
        clip(from, ref to);
        return Segment(grid, caster, from, ref to);
    }

    /// <summary>
    /// The walk itself: steps of 64 units along the segment, and at each the scan of the nine
    /// cells about the point. Where something is found the end moves to that step and its word
    /// is the answer; a walk past the segment's end finds none.
    /// </summary>
    public static int Segment(ObjectGrid grid, WorldObject caster, Vec3 from, ref Vec3 to)
    {
        var g = VectorMath.Delta(from, to);
        var step = VectorMath.Scale(VectorMath.Normalized(g), 64f);
        var cut = (float)VectorMath.Magnitude(g);

        var point = from;
        float covered;

        do
        {
            // Distance is measured before the step, so the last probe can land past the end. With
            // a length of 100, probes fall at 64 and 128, and the start itself is never scanned.
            covered = (float)VectorMath.Magnitude(VectorMath.Delta(from, point));

            var next = VectorMath.Sum(point, step);
            var found = At(grid, caster, next);

            if (found != 0)
            {
                // The reported end is the probe point, which can lie beyond the segment's original
                // end.
                to = next;
                return found;
            }

            if (next == point)
                return 0;                // the step makes no progress: the segment is spent

            point = next;
        }
        while (covered <= cut);

        return 0;
    }

    /// <summary>
    /// The verdict at a point: the nine cells about it, every object that passes the gate and
    /// touches the point, and where several are found the last one's word.
    /// </summary>
    public static int At(ObjectGrid grid, WorldObject caster, Vec3 point)
    {
        var (cellX, cellY) = ObjectGrid.CellOf(point);
        var verdict = 0;

        // Cells are clamped to 0..96 inclusive, so fewer than nine are scanned at an edge cell.
        for (var row = int.Max(cellY - 1, 0); row <= int.Min(cellY + 1, 96); row++)
        for (var column = int.Max(cellX - 1, 0); column <= int.Min(cellX + 1, 96); column++)
            for (var found = grid.Head(column, row); found != null; found = found.GridNext)
            {
                var word = Target(caster, found);
                if (word == 0)
                    continue;

                // A hit means the point lies within 1 unit of the envelope. Later finds overwrite
                // earlier ones, by row, then column, then list order.
                if (Intersects(Bounds(found, 1f), point, 1f))
                    verdict = word;
            }

        return verdict;
    }

    /// <summary>
    /// The gate: the caster itself and items are never targets; a creature must be in use,
    /// not dead, not riding, and not flagged as not to be sought.
    /// </summary>
    public static int Target(WorldObject caster, WorldObject candidate)
    {
        var reference = new ObjectRef(candidate.ObjectTag);

        if (ReferenceEquals(caster, candidate) || reference.IsItem)
            return 0;

        if (reference.IsCreature)
        {
            var creature = candidate.Creature;
            // A missing Creature fails the pattern and is refused as well.
            if (creature is not { InUse: not 0, DeathState: < 3, Riding: -1 } || (creature.AiFlags & DoNotSeekFlag) != 0)
                return 0;
        }

        return reference.Word;
    }

    /// <summary>
    /// The body's envelope: its model radius, scaled, about the position in the plane, and from
    /// its base up to twice its model lift.
    /// </summary>
    public static HullBox Bounds(WorldObject body, float scale)
    {
        var position = body.Position;
        var half = (double)scale * body.ModelRadius;

        return new HullBox(
            new Vec3((float)(position.X - half), position.Y, (float)(position.Z - half)),
            new Vec3((float)(position.X + half), (float)(position.Y + 2d * body.ModelLift), (float)(position.Z + half)));
    }

    /// <summary>
    /// Whether the point lies within the radius of the envelope: the squared distance to the
    /// envelope's nearest point, added in x, y, z order, against the radius squared.
    /// </summary>
    public static bool Intersects(HullBox box, Vec3 p, float radius)
    {
        static float Add(float sum, float axis, float low, float high)
        {
            // Taking min and max keeps the clamp valid even when low and high are swapped. The
            // result is zero when the axis lies inside the range.
            var from = (double)axis - float.Clamp(axis, float.Min(low, high), float.Max(low, high));
            return (float)(sum + from * from);
        }

        var (low, high) = box;
        var squared = Add(0f, p.X, low.X, high.X);
        squared = Add(squared, p.Y, low.Y, high.Y);
        squared = Add(squared, p.Z, low.Z, high.Z);

        // The comparison is done in double; with radius 1, only points within 1 unit of the box
        // pass.
        return (double)radius * radius >= squared;
    }
}
