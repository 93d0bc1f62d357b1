using QUAVIRA.Core.Collision;
using QUAVIRA.Core.Physics;

namespace QUAVIRA.Core.Camera;

/// <summary>
/// What a camera check needs of the level, behind its own seam.
/// </summary>
public interface IStraightLineLevel
{
    /// <summary>the area a point stands in</summary>
    int AreaAt(Vec3 position);

    /// <returns>the area at an index</returns>
    BspArea Area(int index);

    /// <summary>
    /// A point past one of the level's bounds walls, clamped onto the wall
    /// it crossed toward the inside point.
    /// </summary>
    Vec3 ClipToBounds(int area, Vec3 inside, Vec3 outside);

    /// <summary>
    /// The turning objects near a point.
    /// </summary>
    System.Collections.Generic.IReadOnlyList<TurningObject> TurningNear(Vec3 point);

    /// <summary>
    /// The level's terrain; null when the level carries none.
    /// </summary>
    TerrainTiles? Terrain { get; }
}

/// <summary>
/// What a camera check along the ground and the water needs of the level.
/// </summary>
public interface ISurfaceLineLevel : IStraightLineLevel
{
    bool HasInteriors { get; }

    /// <summary>
    /// A flag of its own, separate from the nullable Terrain.
    /// </summary>
    bool HasTerrain { get; }

    int AreaBoundsAt(Vec3 position);

    byte TileWater(int x, int z);

    int WaterBase(int kind);

    int LeafContents(int area, Vec3 point);

    bool IsUnderTerrainWater(Vec3 point);

    MoveResult MoveThrough(BspMover mover, Vec3 start, Vec3 end, int hull, HullStop stop);

    /// <summary>
    /// to is passed by ref, so an implementation can write a different end point back to the
    /// caller.
    /// </summary>
    bool GroundHit(Vec3 from, ref Vec3 to);
}

/// <summary>
/// The views the camera hands off to.
/// </summary>
public interface IViewSeams
{
    void RemoteView(CameraState camera, Creature man);

    void SmartView(CameraState camera, Creature man);
}
