using QUAVIRA.Core.Collision;

namespace QUAVIRA.Core.Physics;

/// <summary>
/// One interior's BSP model together with its world placement.
/// <para>
/// The world coordinates of a hull are bsp coordinates times 16 plus the offset.
/// </para>
/// </summary>
public sealed record BspArea(BspMover Mover, Vec3 Offset)
{
    /// <summary>World-to-bsp scale: the geometry is at a sixteenth of the world size.</summary>
    private const float WorldToBsp = 1 / 16f;

    /// <summary>Bsp-to-world scale.</summary>
    private const float BspToWorld = 16f;

    /// <summary>The level's model.</summary>
    private const int LevelModel = 0;

    /// <summary>The level's per-face light boxes; empty when there are none.</summary>
    public byte[] LeafLights { get; init; } = [];

    /// <summary>A world point in this area's bsp coordinates.</summary>
    public Vec3 ToBsp(Vec3 world) => VectorMath.Scale(VectorMath.Delta(Offset, world), WorldToBsp);

    /// <summary>A bsp point in world coordinates.</summary>
    public Vec3 ToWorld(Vec3 bsp) => VectorMath.Sum(Offset, VectorMath.Scale(bsp, BspToWorld));

    /// <summary>The contents of this area's bsp at a world position.</summary>
    public int ContentsAt(Vec3 world)
    {
        CollisionHull hull = Mover.Hull;
        // The draw leaf holding the bsp point is used as the index into the hull's per-leaf
        // contents table.
        return hull.LeafContents[HullQueries.DrawLeafAt(hull, ToBsp(world))];
    }

    /// <summary>Whether the open space extends to a world position.</summary>
    public bool IsOpenAt(Vec3 world) =>
        HullQueries.IsValidPoint(Mover.Hull, LevelModel, ToBsp(world));

    /// <summary>
    /// Whether there is clear line of sight between two world positions.
    /// </summary>
    public bool CanSee(Vec3 from, Vec3 to, SegmentTrace trace)
    {
        // Both ends go into bsp space because the hull is stored there. StopAtCollision may move
        // end, but only its result is used: true means something blocked the segment, so sight is
        // clear when it returns false.
        Vec3 end = ToBsp(to);
        return !HullQueries.StopAtCollision(Mover.Hull, LevelModel, ToBsp(from), ref end, trace);
    }
}
