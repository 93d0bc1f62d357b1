/*
 * Declares the world services a moving object relies on: clipping a move, hitting or stopping
 * against objects, pushing and mounting. It also covers ladder and wall climbing, base adjustment,
 * area, leaf and water queries, and transforms between model and world space. Grid entry and exit,
 * terrain and turning-body moves and creature turning complete it. Push, MoveFromPush,
 * MoveTurningBody and AdjustBase take the WorldMover in progress as an argument.
 */
using QUAVIRA.Core.Collision;

namespace QUAVIRA.Core.Physics;

public interface IWorldSeams
{
    /// <summary>
    /// forceGround is optional and false when omitted.
    /// </summary>
    ClipResult Clip(Vec3 from, Vec3 to, bool slides, float stepUp, ClipOptions options, bool forceGround = false);

    /// <summary>
    /// forgetLanding is optional and false when omitted; Stop takes the same first three arguments
    /// without it.
    /// </summary>
    ObjectHit HitObjects(WorldObject moving, Vec3 baseBefore, bool onTile, bool forgetLanding = false);

    void Push(WorldObject moving, Vec3 by, WorldMover mover);

    ObjectHit Stop(WorldObject moving, Vec3 baseBefore, bool onTile);

    void MoveFromPush(MoveRequest request, WorldMover mover);

    void Mount(int slot, short mount);

    /// <summary>
    /// LadderSpeed may return null, so its result must be checked before use.
    /// </summary>
    float? LadderSpeed(MoveRequest request);

    bool CanClimbWall(MoveRequest request, float yAfterSlope);

    Vec3 AdjustBase(Vec3 position, float height, WorldMover mover);

    int AreaAt(Vec3 position);

    int LeafContents(int area, Vec3 point);

    /// <summary>
    /// BspWaterY returns a double, unlike the float heights used elsewhere in this interface.
    /// </summary>
    double BspWaterY(Vec3 point);

    /// <summary>
    /// IsUnderTerrainWater answers through its bool and hands a surface height out through surface.
    /// </summary>
    bool IsUnderTerrainWater(Vec3 point, out float surface);

    /// <summary>
    /// ToModel and ToWorld convert a point between world space and the space of a given bsp.
    /// </summary>
    Vec3 ToModel(int bsp, Vec3 point);

    Vec3 ToWorld(int bsp, Vec3 point);

    /// <summary>
    /// LeaveGrid and EnterGrid both take the moving object and a position.
    /// </summary>
    void LeaveGrid(WorldObject moving, Vec3 position);

    void EnterGrid(WorldObject moving, Vec3 position);

    void MoveOnTerrain(WorldObject moving, Vec3 position);

    void MoveTurningBody(MoveRequest request, WorldMover mover);

    void TurnCreature(int slot, int heading);
}
