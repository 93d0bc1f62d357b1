using System;
using System.Collections.Generic;
using QUAVIRA.Core.Collision;
using QUAVIRA.Core.Creatures;

namespace QUAVIRA.Core.Physics;

/// <summary>
/// Moves objects around the level: clip against the BSP world, push and be
/// pushed by other objects, and settle them on the ground or in the air.
///
/// The frame of the current move is kept in a member, and the few world
/// services it needs come through the seam.
/// </summary>
public sealed class WorldMover : IGround
{
    private readonly IWorldSeams _seams;

    private const int InSecondLiquid = -5;
    private const int InWater = -3;
    private const int OutOfAnyArea = -1;

    // HitObjects results
    private const int ObjectTestPushedOut = -1;
    private const int ObjectTestBlocked = -2;

    // Fall/move clip flags
    private const int ClipWall = 1;
    private const int ClipFloor = 2;
    private const int ClipCeiling = 64;
    private const int ClipSteep = 128;

    // MoveMode flags
    private const byte ModeWalking = 1;
    private const byte ModePhysics = 2;
    private const byte ModePushByVector = 4;
    private const byte ModeNoPush = 8;
    private const byte ModeKeepPushList = 16;

    /// <summary>Bodies in slots below this belong to the party and may use ladders.</summary>
    private const int PartySize = 6;

    /// <summary>The creature class whose wall climb is held under the water's surface.</summary>
    private const int WaterClimberClass = 11;

    /// <summary>How high over the ground a hover goes when its type gives no height.</summary>
    private const short DefaultCruiseHeight = 1536;

    /// <summary>How far down the ground search of <see cref="AdjustBase"/> reaches.</summary>
    private const float GroundSearchDepth = -327670f;

    /// <summary>How much the ground search of <see cref="AdjustBase"/> steps up.</summary>
    private const float GroundSearchStepUp = 768f;

    /// <summary>
    /// Whether the clips of the current move correct for slope; set once a
    /// creature has followed the slope under it.
    /// </summary>
    private bool _slopeCorrect;

    public WorldMover(IWorldSeams seams)
    {
        _seams = seams;
        PushList = new List<WorldObject>();
    }

    /// <summary>The objects pushed around by the move.</summary>
    public List<WorldObject> PushList { get; }

    /// <summary>The frame the move is made in, set at the start of each move.</summary>
    public PhysicsFrame Frame { get; private set; }

    /// <summary>The clip options the current move's clips use.</summary>
    public ClipOptions ClipOptionsNow =>
        new(_slopeCorrect, false, false);

    // -------------------------------------------------------------------------
    // Entry point
    // -------------------------------------------------------------------------

    /// <summary>
    /// Moves one object and makes it fall, keeping the frame the move runs
    /// in. The object is named in the request.
    /// </summary>
    public void Move(MoveRequest request, PhysicsFrame frame)
    {
        WorldObject moving = request.Object;
        ObjectKind kind = moving.Kind;

        // The frame is stored before any early return, so even a stationary creature's move leaves
        // it set.
        Frame = frame;
        // This is reset for every move. Creature physics may turn slope correction on, and it must
        // not carry into the next object's clips.
        _slopeCorrect = false;

        // A creature without a type still takes the box move below.
        if (kind == ObjectKind.Creature)
        {
            CreatureType? type = moving.Creature!.Type;
            // A stationary creature keeps its grid entry, its position and its state untouched.
            if (type?.IsStationary == true)
            {
                return;
            }

            // A turning body is moved wholly by the seam. With neither walking nor physics mode
            // set, it doesn't move at all.
            if (type?.HasTurningBody == true)
            {
                if ((moving.TurningMode & (ModeWalking | ModePhysics)) != 0)
                {
                    _seams.MoveTurningBody(request, this);
                }
                return;
            }
        }

        // Falling runs before the clip, so the clip takes the fall together with the requested
        // move.
        if ((request.Mode & ModePhysics) != 0)
        {
            ApplyPhysics(request, frame);
        }

        // The object leaves the grid at its old position. The creature, prop and item clips each
        // enter it again where it ends up.
        _seams.LeaveGrid(moving, request.OldPosition);
        ClearPushList(request);

        // Any other kind gets no clip flags, so UpdateState treats it as airborne.
        int clip = kind switch
        {
            ObjectKind.Creature => ClipCreature(request),
            ObjectKind.Prop => ClipProp(request),
            ObjectKind.Item => ClipItem(request),
            _ => 0,
        };

        UpdateState(moving, clip, kind == ObjectKind.Prop, frame);
    }

    // -------------------------------------------------------------------------
    // Physics
    // -------------------------------------------------------------------------

    /// <summary>
    /// The pushed-in list is rebuilt every move unless the request keeps it.
    /// </summary>
    private void ClearPushList(MoveRequest request)
    {
        // With KeepPushList set, objects pushed earlier stay listed across moves.
        if ((request.Mode & ModeKeepPushList) == 0)
        {
            PushList.Clear();
        }
    }

    /// <summary>
    /// Every clip takes the current move's slope setting, so AdjustBase and HeadInSolid change with
    /// it too.
    /// </summary>
    private ClipResult Clip(Vec3 from, Vec3 to, bool slides, float stepUp,
        bool fakePlane = false, bool specialHit = false, bool forceGround = false) =>
        _seams.Clip(from, to, slides, stepUp, new ClipOptions(_slopeCorrect, fakePlane, specialHit), forceGround);

    /// <summary>
    /// Where a standing object of that height can stand over a position: clips
    /// down to the ground and returns the point that height above the hit.
    /// </summary>
    public Vec3 AdjustBase(Vec3 position, float height)
    {
        Vec3 from = position;
        Vec3 to = position;
        // Only Y changes, so the probe runs straight down under the position.
        to.Y = GroundSearchDepth;

        Vec3 down = Clip(from, to, false, GroundSearchStepUp, forceGround: true).End;

        to = down;
        // With ground met at Y 200 and a height of 1536, the result sits at Y 1736, with X and Z
        // from the clip's end.
        to.Y = down.Y + height;
        return to;
    }

    private static bool IsWalking(MoveRequest request) => (request.Mode & ModeWalking) != 0;

    // -------------------------------------------------------------------------
    // Creature
    // -------------------------------------------------------------------------

    /// <summary>The creature steps up by the request's radius when on the ground and not at the ceiling.</summary>
    private int ClipCreature(MoveRequest r)
    {
        WorldObject moving = r.Object;
        Creature creature = moving.Creature!;
        Vec3 wanted = creature.Position;
        // This is measured before any clipping, so others are pushed by the wanted move, not by
        // what is left of it.
        Vec3 pushBy = VectorMath.Delta(r.OldPosition, wanted);

        // A falling creature, or one pinned at a ceiling, gets no step up.
        float stepUp = (moving.State & PhysicsState.OnGround) != 0 && (moving.State & PhysicsState.AtCeiling) == 0
            ? r.Radius
            : 0f;

        ClipResult fall = Clip(r.OldPosition, creature.Position, IsWalking(r), stepUp);
        r.WallHit = fall.Returned;
        creature.Position = fall.End;
        int clip = fall.ClipFlags;

        if (HeadInSolid(creature))
        {
            // Step 1: move the creature back to its old height and offer the
            // move again along the wall.
            creature.Position = new Vec3(wanted.X, r.OldPosition.Y, wanted.Z);

            // FixWallHang refuses only walking moves. A refused hang drops Jumping and JumpWish
            // and slides at head height instead.
            if (!FixWallHang(r, creature))
            {
                moving.State &= PhysicsState.OnGround | PhysicsState.AtWall | PhysicsState.InLiquid
                              | PhysicsState.AtCeiling | PhysicsState.NoSideways | PhysicsState.Steep;
                MoveAlongWalls(r, creature);
            }
        }

        Vec3 oldBase = moving.CollisionBase;
        moving.SetCollisionBase(creature.Position);
        // bodyToBase is the offset from body to base. It stays fixed while HitObjects moves the base.
        Vec3 bodyToBase = VectorMath.Delta(creature.Position, moving.CollisionBase);

        ObjectHit hit = _seams.HitObjects(moving, oldBase, moving.TileX >= 0, true);
        moving.CollisionBase = hit.CollisionBase;
        r.HitObject = hit.Result;
        if (hit.LandedOnTop)
        {
            clip |= ClipFloor;
        }

        if (r.HitObject != 0)
        {
            // The result is cleared here, yet step 2 below still runs for it. With a zero result,
            // PushOthers only pushes by vector.
            if (r.HitObject == ObjectTestPushedOut)
            {
                r.HitObject = 0; // worked it out
            }

            // Blocked: the whole move is undone, the grid is entered again at the old spot, and
            // landing and pushing are skipped. The first clip's flags are still returned.
            if (r.HitObject == ObjectTestBlocked)
            {
                moving.CollisionBase = oldBase;
                creature.Position = r.OldPosition;
                r.HitObject = 0;
                _seams.EnterGrid(moving, creature.Position);
                ClearPushList(r);
                return clip;
            }

            // Step 2: move the body to the new base in a way that isn't blocked.
            creature.Position = VectorMath.Delta(bodyToBase, moving.CollisionBase);

            // The retry starts from the old position with no slide and no step up, so the settle
            // can't climb.
            ClipResult second = Clip(r.OldPosition, creature.Position, false, 0f);
            r.WallHit = second.Returned;
            creature.Position = second.End;
            if (HeadInSolid(creature))
            {
                creature.Position = r.OldPosition; // couldn't move at all
            }

            // The base is rebuilt from the final position with the same offset, keeping the two in
            // step.
            moving.CollisionBase = VectorMath.Sum(creature.Position, bodyToBase);
        }

        _seams.EnterGrid(moving, creature.Position);

        // Landing while sinking ends the sink.
        if ((clip & ClipFloor) != 0 && (creature.Flags2 & MoveFlags2.Sinking) != 0)
        {
            creature.Flags2 = (creature.Flags2 | MoveFlags2.Landed) & ~MoveFlags2.Moved;
        }

        // The list is cleared before pushing, so Push starts from an empty list unless the request
        // keeps it.
        ClearPushList(r);
        PushOthers(r, pushBy);

        return clip;
    }

    /// <summary>Whether the creature's head overlaps solid world at its own height.</summary>
    private bool HeadInSolid(Creature creature)
    {
        Vec3 head = creature.Position;
        head.Y = creature.Position.Y + creature.Height;

        // The clip runs straight up from feet to head; ending in solid means the body doesn't fit
        // there.
        return Clip(creature.Position, head, false, 0f).EndsInSolid;
    }

    /// <summary>
    /// Try to move along walls and ceilings at head height.
    ///
    /// A hovering creature first tries without the fake plane; then the move
    /// is tried with it. If nothing worked the creature stays where it was.
    /// </summary>
    private void MoveAlongWalls(MoveRequest r, Creature creature)
    {
        // This starts stuck, so position is read only after a try that ended clear.
        bool stuck = true;
        Vec3 position = default;

        // A hover tries the plain clip first; the fake plane is the fallback for every creature.
        if ((creature.Flags & MoveFlags.Hover) != 0)
        {
            (stuck, position) = TryAtHeadHeight(r, creature, fakePlane: false);
        }

        if (stuck)
        {
            (stuck, position) = TryAtHeadHeight(r, creature, fakePlane: true);
        }

        // When both tries fail, the move is dropped entirely.
        creature.Position = stuck ? r.OldPosition : position;
    }

    private (bool Stuck, Vec3 Position) TryAtHeadHeight(MoveRequest r, Creature creature, bool fakePlane)
    {
        Vec3 up = r.OldPosition;
        up.Y = r.OldPosition.Y + creature.Height;

        // The caller left Position at the old Y, so this delta is horizontal.
        Vec3 delta = VectorMath.Delta(r.OldPosition, creature.Position);

        ClipResult first = Clip(up, VectorMath.Sum(up, delta), IsWalking(r), 0f, fakePlane);
        Vec3 end = first.End;

        Vec3 down = end;
        down.Y = end.Y - creature.Height;

        // The body drops back its full height from the head's end. Ending in solid means there is
        // no room to stand there.
        ClipResult second = Clip(end, down, false, 0f);
        return (second.EndsInSolid, second.End);
    }

    /// <summary>
    /// Slide the move at feet height and at head height, push the chosen end
    /// 16 away from the wall it met, and refuse the move when the creature
    /// can't stand where it ends up.
    /// </summary>
    private bool FixWallHang(MoveRequest r, Creature creature)
    {
        // Only walking moves are fixed here; any other move is accepted as it is.
        if (!IsWalking(r))
        {
            return true;
        }

        Vec3 from = r.OldPosition;
        Vec3 to = creature.Position;

        Vec3 up = from;
        up.Y = from.Y + creature.Height;

        Vec3 wanted = to;
        wanted.Y = to.Y + creature.Height;

        ClipResult first = Clip(from, to, true, 0f, specialHit: true);
        to = first.End;
        float distance = (float)VectorMath.Magnitude(VectorMath.Delta(from, to));
        Vec3 awayFromWall = VectorMath.Scale(first.SpecialDirection, 16f);

        ClipResult second = Clip(up, wanted, true, 0f, specialHit: true);
        wanted = second.End;
        float fakeDistance = (float)VectorMath.Magnitude(VectorMath.Delta(up, wanted));
        Vec3 fakeAway = VectorMath.Scale(second.SpecialDirection, 16f);

        // When the feet slide is no longer than the head slide, the feet end is used, so a tie
        // goes to the feet.
        if (X87.BelowOrEqual(distance, fakeDistance))
        {
            // The feet end is moved by SpecialDirection scaled by 16, then refused if the head
            // would be in solid there.
            to = Clip(to, VectorMath.Sum(to, awayFromWall), true, 0f, fakePlane: true).End;

            Vec3 head = to;
            head.Y = to.Y + creature.Height;

            if (Clip(to, head, false, 0f).EndsInSolid)
            {
                return false;
            }
        }
        else
        {
            // Otherwise the head end is moved off the wall, and the body drops from it by its
            // height to feet level.
            wanted = Clip(wanted, VectorMath.Sum(wanted, fakeAway), true, 0f, fakePlane: true).End;

            Vec3 body = wanted;
            Vec3 head = wanted;
            // Despite its name, this point lies one height below the head end, at the feet.
            head.Y = wanted.Y - creature.Height;

            ClipResult down = Clip(body, head, false, 0f);
            if (down.EndsInSolid)
            {
                return false;
            }

            // The feet take the end of that drop.
            to = down.End;
        }

        creature.Position = to;
        return true;
    }

    // -------------------------------------------------------------------------
    // Prop and item
    // -------------------------------------------------------------------------

    /// <summary>
    /// A prop clips with a step up of the request's radius, settles against
    /// objects and pushes others unless it was refused.
    /// </summary>
    private int ClipProp(MoveRequest r)
    {
        WorldObject moving = r.Object;

        // This is measured before clipping, as with a creature's push.
        Vec3 pushBy = VectorMath.Delta(r.OldPosition, moving.Position);

        // Unlike a creature, a prop steps up by its radius whatever its ground state.
        ClipResult fall = Clip(r.OldPosition, moving.Position, IsWalking(r), r.Radius);
        r.WallHit = fall.Returned;
        moving.Position = fall.End;

        // A refused prop is back at its old position and pushes nothing. Its fall's clip flags are
        // still returned.
        if (SettleAgainstObjects(r))
        {
            PushOthers(r, pushBy);
        }

        return fall.ClipFlags;
    }

    /// <summary>An item is clipped 128 lower than it stands and raised back afterwards.</summary>
    private int ClipItem(MoveRequest r)
    {
        WorldObject moving = r.Object;

        // For example, a wanted Y of 500 is clipped as 372, and a clip ending at 400 leaves the
        // item at 528.
        moving.Position = moving.Position with { Y = (float)(moving.Position.Y - 128d) };

        ClipResult fall = Clip(r.OldPosition, moving.Position, IsWalking(r), r.Radius);
        r.WallHit = fall.Returned;

        moving.Position = fall.End with { Y = (float)(fall.End.Y + 128d) };

        // The settle result is ignored, so an item never pushes others.
        SettleAgainstObjects(r);
        return fall.ClipFlags;
    }

    // -------------------------------------------------------------------------
    // Object settling
    // -------------------------------------------------------------------------

    /// <summary>
    /// Test a body against the others and take it, pushed out, when it is blocked.
    /// </summary>
    private bool SettleAgainstObjects(MoveRequest r)
    {
        WorldObject moving = r.Object;

        Vec3 oldBase = moving.CollisionBase;
        // The base follows the clipped position, and then HitObjects may move it.
        moving.SetCollisionBase(moving.Position);
        Vec3 bodyToBase = VectorMath.Delta(moving.Position, moving.CollisionBase);

        ObjectHit hit = _seams.HitObjects(moving, oldBase, moving.TileX >= 0, false);
        moving.CollisionBase = hit.CollisionBase;
        r.HitObject = hit.Result;

        bool refused = false;

        if (r.HitObject != 0)
        {
            if (r.HitObject == ObjectTestPushedOut)
            {
                r.HitObject = 0;
            }

            // Blocked: the body returns to its old position and base, and the caller is told not
            // to push.
            if (r.HitObject == ObjectTestBlocked)
            {
                moving.CollisionBase = oldBase;
                moving.Position = r.OldPosition;
                r.HitObject = 0;
                refused = true;
            }
            else
            {
                // This is the same step as a creature's step 2, but with no head check afterwards.
                moving.Position = VectorMath.Delta(bodyToBase, moving.CollisionBase);

                ClipResult second = Clip(r.OldPosition, moving.Position, false, 0f);
                r.WallHit = second.Returned;
                moving.Position = second.End;
                moving.CollisionBase = VectorMath.Sum(moving.Position, bodyToBase);
            }
        }

        // Terrain and grid are updated even when the move was refused, at the restored position.
        _seams.MoveOnTerrain(moving, moving.Position);
        _seams.EnterGrid(moving, moving.Position);

        ClearPushList(r);
        return !refused;
    }

    /// <summary>Pushes the others by the request's own vector, or by the move when it hit an object and may push.</summary>
    private void PushOthers(MoveRequest r, Vec3 pushBy)
    {
        // A push vector wins and pushes even when nothing was hit. NoPush only stops the push that
        // a hit causes.
        if ((r.Mode & ModePushByVector) != 0)
        {
            _seams.Push(r.Object, r.PushVector, this);
        }
        else if (r.HitObject != 0 && (r.Mode & ModeNoPush) == 0)
        {
            _seams.Push(r.Object, pushBy, this);
        }
    }

    // -------------------------------------------------------------------------
    // Physics state, onto the body
    // -------------------------------------------------------------------------

    private static void UpdateState(WorldObject moving, int clip, bool isProp, PhysicsFrame frame)
    {
        // AtWall is set before the fixed-prop return, so even fixed props keep it current.
        moving.State = (clip & ClipWall) != 0
            ? moving.State | PhysicsState.AtWall
            : (PhysicsState)((byte)moving.State & ~(byte)PhysicsState.AtWall);
        if (isProp && moving.IsPropFixed)
        {
            // A fixed prop loses OnGround and Steep and never builds fall time.
            moving.State &= PhysicsState.Jumping | PhysicsState.JumpWish | PhysicsState.AtWall
                          | PhysicsState.InLiquid | PhysicsState.AtCeiling | PhysicsState.NoSideways;
            moving.FallTime = 0f;
            return;
        }

        moving.State = (clip & ClipSteep) != 0
            ? moving.State | PhysicsState.Steep
            : (PhysicsState)((byte)moving.State & ~(byte)PhysicsState.Steep);

        if ((clip & ClipFloor) != 0)
        {
            // Landing keeps OnGround but drops Jumping and NoSideways, which ends a jump.
            moving.State = (moving.State | PhysicsState.OnGround)
                         & (PhysicsState.OnGround | PhysicsState.JumpWish | PhysicsState.AtWall
                          | PhysicsState.InLiquid | PhysicsState.AtCeiling | PhysicsState.Steep);

            // A prop floating in liquid can touch floor without standing on it. It loses OnGround
            // again and its fall time keeps running.
            if (isProp && (moving.State & PhysicsState.InLiquid) != 0)
            {
                moving.State &= PhysicsState.Jumping | PhysicsState.JumpWish | PhysicsState.AtWall
                              | PhysicsState.InLiquid | PhysicsState.AtCeiling | PhysicsState.NoSideways
                              | PhysicsState.Steep;
                moving.FallTime = (float)(frame.FrameTime + moving.FallTime);
            }
            else
            {
                moving.FallTime = 0f;
            }
        }
        else
        {
            moving.State &= PhysicsState.Jumping | PhysicsState.JumpWish | PhysicsState.AtWall
                          | PhysicsState.InLiquid | PhysicsState.AtCeiling | PhysicsState.NoSideways
                          | PhysicsState.Steep;
            // Fall time grows by the frame time: 0.1 plus a 0.02 frame gives 0.12, and the next
            // drop grows with its square.
            moving.FallTime = (float)(frame.FrameTime + moving.FallTime);
        }

        if ((clip & ClipCeiling) == 0)
        {
            moving.State &= PhysicsState.OnGround | PhysicsState.Jumping | PhysicsState.JumpWish
                          | PhysicsState.AtWall | PhysicsState.InLiquid | PhysicsState.NoSideways
                          | PhysicsState.Steep;
            return;
        }

        // A ceiling ends a jump, dropping Jumping, JumpWish and NoSideways.
        moving.State = (moving.State | PhysicsState.AtCeiling)
                     & (PhysicsState.OnGround | PhysicsState.AtWall | PhysicsState.InLiquid
                      | PhysicsState.AtCeiling | PhysicsState.Steep);

        if (isProp && (moving.State & PhysicsState.InLiquid) != 0)
        {
            // A floating prop loses AtCeiling again and keeps its fall time.
            moving.State &= PhysicsState.OnGround | PhysicsState.Jumping | PhysicsState.JumpWish
                          | PhysicsState.AtWall | PhysicsState.InLiquid | PhysicsState.NoSideways
                          | PhysicsState.Steep;
        }
        else
        {
            moving.FallTime = 0f;
        }
    }

    // -------------------------------------------------------------------------
    // Falling
    // -------------------------------------------------------------------------

    /// <summary>Dispatch to the right kind's fall pass.</summary>
    public void ApplyPhysics(MoveRequest r, PhysicsFrame frame)
    {
        // Kinds other than these three don't fall.
        switch (r.Object.Kind)
        {
            case ObjectKind.Prop:
                ApplyPropPhysics(r.Object, frame);
                break;

            case ObjectKind.Item:
                ApplyItemPhysics(r.Object, frame);
                break;

            case ObjectKind.Creature:
                ApplyCreaturePhysics(r, r.Object, r.Object.Creature!, frame);
                break;
        }
    }

    /// <summary>
    /// A prop falls until it rests: gravity accelerates it,
    /// and terrain water or a BSP water leaf lifts it to the surface.
    /// </summary>
    private void ApplyPropPhysics(WorldObject prop, PhysicsFrame frame)
    {
        // A fixed prop keeps its whole state, InLiquid included.
        if (prop.IsPropFixed)
        {
            return; // a prop bolted in can't fall
        }

        // InLiquid is cleared each frame and set again below only while the test point is in
        // liquid.
        prop.State &= PhysicsState.OnGround | PhysicsState.Jumping | PhysicsState.JumpWish | PhysicsState.AtWall
                    | PhysicsState.AtCeiling | PhysicsState.NoSideways | PhysicsState.Steep;

        Vec3 position = prop.Position;
        // The liquid test is made at the lifted point, not at the base.
        Vec3 test = position with { Y = position.Y + prop.ModelLift };
        int area = _seams.AreaAt(position);
        float surface = 0f;

        // Inside a BSP area only leaf liquid counts. Terrain water is checked only outside every
        // area.
        if (area != -1)
        {
            int group = _seams.LeafContents(area, test);
            // Second liquid always holds a prop; water holds only a prop that floats.
            if (group == InSecondLiquid || (group == InWater && prop.PropFloats))
            {
                prop.State |= PhysicsState.InLiquid;
                // Subtracting the lift puts the lifted test point right at the water line.
                surface = (float)((double)(float)_seams.BspWaterY(test) - prop.ModelLift);
            }
        }
        else if (_seams.IsUnderTerrainWater(test, out float terrainY) && prop.PropFloats)
        {
            prop.State |= PhysicsState.InLiquid;
            surface = (float)((double)terrainY - prop.ModelLift);
        }

        double accelPerSecond = frame.Gravity * 100d;
        float fallPullPerSecond = (float)accelPerSecond;
        // On the first frame of a fall the drop is g·100·dt³. With gravity 10 and a 0.05 frame,
        // that is 0.125.
        float fallStartPull = (float)(accelPerSecond * frame.FrameTime * frame.FrameTime * frame.FrameTime);

        float y = prop.Position.Y;

        // In liquid the prop rises at the fall's rate until it reaches the surface.
        if ((prop.State & PhysicsState.InLiquid) != 0)
        {
            // The running rise is g·100·t²·dt, the fall's drop turned upward. Gravity 10, t 0.5
            // and a 0.05 frame give 12.5.
            y = prop.FallTime != 0f
                ? (float)((double)fallPullPerSecond * prop.FallTime * prop.FallTime * frame.FrameTime + y)
                : (float)((double)y + fallStartPull);

            // Reaching the surface stops the rise and restarts the fall time.
            if (X87.Above(y, surface))
            {
                y = surface;
                prop.FallTime = 0f;
            }
        }
        else
        {
            y = prop.FallTime != 0f
                ? (float)(y - (double)fallPullPerSecond * prop.FallTime * prop.FallTime * frame.FrameTime)
                : (float)((double)y - fallStartPull);
        }

        prop.Position = prop.Position with { Y = y };
    }

    /// <summary>An item falls until it rests: gravity accelerates it, and a BSP water leaf under it holds it at the surface.</summary>
    private void ApplyItemPhysics(WorldObject item, PhysicsFrame frame)
    {
        Vec3 position = item.Position;

        // Items check only BSP leaves for second liquid; plain water and terrain water don't hold
        // them.
        int area = _seams.AreaAt(position);
        if (area != -1)
        {
            // The test point is 32 below the item, and a hit places the item 16 above the water
            // line.
            Vec3 test = position with { Y = (float)(position.Y - 32d) };
            if (_seams.LeafContents(area, test) == InSecondLiquid)
            {
                // It floats at the surface instead of sinking.
                item.Position = position with { Y = (float)(_seams.BspWaterY(test) + 16d) };
                item.State |= PhysicsState.InLiquid;
                item.FallTime = 0f;
                return;
            }
        }

        float pullPerSecond = (float)(frame.Gravity * 100d);
        // This is the same drop as a prop's: g·100·t²·dt, or g·100·dt³ on the first frame.
        double drop = item.FallTime != 0f
            ? (double)pullPerSecond * item.FallTime * item.FallTime * frame.FrameTime
            : (double)pullPerSecond * frame.FrameTime * frame.FrameTime * frame.FrameTime;

        item.Position = position with { Y = (float)(position.Y - drop) };
    }

    /// <summary>
    /// A party member on a ladder climbs it; otherwise the creature follows
    /// the slope under it, takes the vertical rule of its movement mode,
    /// jumps, climbs walls and is carried by its impulse.
    /// </summary>
    private void ApplyCreaturePhysics(MoveRequest r, WorldObject body, Creature c, PhysicsFrame frame)
    {
        // Only party slots 0 to 5 may use ladders. A climb skips every other rule this frame,
        // including the JumpWish clear.
        if (body.Slot < PartySize && ClimbLadder(r, body, c, frame))
        {
            return;
        }

        float yBefore = c.Position.Y;

        // Level it off with the ground, remembering the way it falls, so a
        // slope doesn't stop a creature or throw it up the other way.
        Vec3 fallDirection = new(0f, -1f, 0f);
        // Slope correction stays off unless the slope is followed below. Once on, it stays on for
        // the rest of the move's clips.
        _slopeCorrect = false;

        // Creatures flagged HeadUnder, Hover or Levitate don't follow slopes and keep the
        // straight-down fall direction.
        if ((c.Flags & (MoveFlags.HeadUnder | MoveFlags.Hover | MoveFlags.Levitate)) == 0)
        {
            FollowSlope(r.OldPosition, c, ref fallDirection);
            // The clips from here on correct for slope.
            _slopeCorrect = true;
        }

        float yAfterSlope = c.Position.Y;

        // The vertical rule uses the slope's fall direction and height, so it runs after
        // FollowSlope.
        ApplyVerticalRule(body, c, frame, fallDirection, yBefore, yAfterSlope);

        ApplyJump(r, body, c, frame);
        // A wall climb sets Y from the height after the slope, replacing this frame's fall and
        // jump.
        ApplyWallClimb(r, body, c, frame, yBefore, yAfterSlope);

        // JumpWish is dropped every frame, so a wish that isn't taken this frame is lost.
        body.State &= PhysicsState.OnGround | PhysicsState.Jumping | PhysicsState.AtWall
                    | PhysicsState.InLiquid | PhysicsState.AtCeiling | PhysicsState.NoSideways | PhysicsState.Steep;

        // The impulse comes last and adds to whatever the rules above left.
        ApplyImpulse(c, frame);
    }

    /// <summary>
    /// Moves a creature on a ladder at the ladder's speed, or at the speed
    /// its own move gives when it was flagged for a ladder.
    /// </summary>
    private bool ClimbLadder(MoveRequest r, WorldObject body, Creature c, PhysicsFrame frame)
    {
        float speed;
        // A ladder found by the seam wins over the Ladder flag.
        float? ladderSpeed = _seams.LadderSpeed(r);
        if (ladderSpeed.HasValue)
        {
            speed = ladderSpeed.GetValueOrDefault();
        }
        else if ((c.Flags2 & MoveFlags2.Ladder) != 0)
        {
            speed = LadderVelocity(c, r.OldPosition);
            // The flag lasts for a single frame.
            c.Flags2 &= ~MoveFlags2.Ladder;
        }
        else
        {
            return false;
        }

        // Only Y changes; X and Z keep the requested move.
        c.Position = c.Position with { Y = (float)((double)speed * frame.FrameTime + c.Position.Y) };
        body.FallTime = 0f;
        return true;
    }

    /// <summary>The climbing speed from the direction of the creature's move, capped at 4000.</summary>
    private static float LadderVelocity(Creature c, Vec3 old)
    {
        Vec3 moved = VectorMath.Delta(old, c.Position);
        // With no move there is no climb.
        if (VectorMath.IsAboutZero(moved))
        {
            return 0f;
        }

        // The 0.33 lets a level move still climb: a level move gives 0.33, times 16000 is 5280,
        // capped to 4000.
        float climb = (float)(VectorMath.Normalized(moved).Y + (double)0.33f);
        // A NaN with a clear sign bit is taken as 1.
        if (climb > 1f || (float.IsNaN(climb) && float.IsPositive(climb)))
        {
            climb = 1f;
        }

        // A move down steeper than a normalized Y of about -0.33 gives no climb.
        if (X87.AboveOrEqual(0d, climb))
        {
            return 0f;
        }

        // Any climb of 0.25 or more reaches the 4000 cap.
        double speed = climb * 16000d;
        if (!X87.BelowOrEqual(speed, 4000d))
        {
            return 4000f;
        }

        return (float)speed;
    }

    /// <summary>
    /// Lays the creature's move onto the floor plane under its old position,
    /// keeping the length of the move, and turns the fall direction into the
    /// floor's normal.
    /// </summary>
    private void FollowSlope(Vec3 old, Creature c, ref Vec3 fallDirection)
    {
        Vec3 position = c.Position;
        // The length of the move is kept through the projection.
        float distance = (float)VectorMath.Magnitude(VectorMath.Delta(old, position));

        Vec3 below = old;
        // The floor probe reaches 32 below the old position.
        below.Y = (float)(old.Y - 32d);

        ClipResult floor = Clip(old, below, false, 0f);
        // With no floor, the move and the fall direction stay as they are.
        if (floor.FloorType == 0)
        {
            return;
        }

        Vec3 normal = floor.FloorNormal;
        // On a level floor the height stays and the horizontal move is kept.
        if (normal.Y == 1f || normal.Y == -1f)
        {
            // A level floor: the creature keeps its old height.
            c.Position = position with { Y = old.Y };
            return;
        }

        // The projection runs in the floor model's space, and only the resulting Y is taken back.
        Vec3 local = _seams.ToModel(floor.FloorBsp, position);
        float toPlane = (float)-(VectorMath.Dot(local, normal) - floor.FloorDistance);
        local = VectorMath.Sum(local, VectorMath.Scale(normal, toPlane));

        position.Y = _seams.ToWorld(floor.FloorBsp, local).Y;

        // The move is rescaled to its original length, so on a slope a move of 100 still covers
        // 100, split between ground and height.
        Vec3 step = VectorMath.Scale(VectorMath.Normalized(VectorMath.Delta(old, position)), distance);
        c.Position = VectorMath.Sum(old, step);

        // The fall direction is the floor normal, turned so its Y is zero or below and it points
        // into the floor.
        fallDirection = X87.AboveOrEqual(0d, normal.Y) ? normal : VectorMath.Negated(normal);
    }

    /// <summary>Picks the vertical rule by movement mode: grounded fall, swimmer, or hover.</summary>
    private void ApplyVerticalRule(WorldObject body, Creature c, PhysicsFrame frame,
        Vec3 fallDirection, float yBefore, float yAfterSlope)
    {
        bool flying = (c.Flags & (MoveFlags.Hover | MoveFlags.Levitate)) != 0;
        bool liquid = (body.State & PhysicsState.InLiquid) != 0;

        // An asleep, paralyzed or dying creature takes the held fall.
        if (c.Afflictions[Affliction.Asleep] != 0 || c.Afflictions[Affliction.Paralyzed] != 0
            || c.DeathState != 0)
        {
            // The held fall comes before every other rule, even for hovering creatures.
            ApplyHeldFall(body, c, frame, liquid);
            return;
        }

        // A creature that is neither flying nor flagged for water takes the plain grounded fall.
        if (!flying && (c.Flags & MoveFlags.InWater) == 0)
        {
            ApplyLandFall(body, c, frame, fallDirection, yAfterSlope);
            return;
        }

        // A water creature that isn't in liquid takes the swimmer's sink.
        if (!flying && !liquid)
        {
            ApplySwim(body, c, frame, yBefore);
            return;
        }

        // A water creature in liquid floats at the surface with no fall time.
        if (!flying)
        {
            body.FallTime = 0f;
            FloatAtSurface(c);
            return;
        }

        // A creature that only levitates takes no vertical rule and keeps its height.
        if ((c.Flags & MoveFlags.Hover) != 0)
        {
            ApplyHover(body, c, frame, liquid);
        }
    }

    /// <summary>A creature below the liquid's surface is lifted to just above it.</summary>
    private static void FloatAtSurface(Creature c)
    {
        // The target is 16 above the water line; a creature already higher is never lowered.
        float surface = (float)(c.WaterY + 16d);
        if (!X87.AboveOrEqual(c.Position.Y, surface))
        {
            c.Position = c.Position with { Y = surface };
        }
    }

    /// <summary>The drop of a running fall in one frame.</summary>
    private static double RunningFall(float pullPerSecond, float fallTime, float frameTime) =>
        (double)pullPerSecond * fallTime * fallTime * frameTime;

    /// <summary>
    /// A creature held by an affliction or by dying: it floats in liquid and
    /// falls everywhere else.
    /// </summary>
    private static void ApplyHeldFall(WorldObject body, Creature c, PhysicsFrame frame, bool inLiquid)
    {
        // A held creature's sink time restarts every frame.
        c.SinkTime = 0;

        if (inLiquid)
        {
            body.FallTime = 0f;
            FloatAtSurface(c);
            return;
        }

        float height = c.Position.Y;
        if (body.FallTime == 0f)
        {
            // The first frame drops a fixed 8, straight down, ignoring any slope.
            height -= 8f;
        }
        else if ((c.Flags2 & MoveFlags2.Sinking) != 0)
        {
            // A sinking creature falls at twice the swim sink rate.
            height -= (float)(frame.SwimSink * 2d * frame.FrameTime);
        }
        else
        {
            height -= (float)(frame.Gravity * 100d * body.FallTime * body.FallTime * frame.FrameTime);
        }

        c.Position = c.Position with { Y = height };
    }

    /// <summary>One frame of a grounded fall along the fall direction, or of a sink.</summary>
    private static void ApplyLandFall(WorldObject body, Creature c, PhysicsFrame frame,
        Vec3 fallDirection, float yAfterSlope)
    {
        float fall = 8f;

        // With fall time running, the drop is gravity·t²·dt times 100, or times 20 under an
        // impulse, a fifth as much.
        if (body.FallTime != 0f)
        {
            if ((c.Flags2 & MoveFlags2.Sinking) != 0)
            {
                // Sinking goes straight down from the height after the slope, at twice the swim
                // sink rate.
                c.Position = c.Position with { Y = (float)(yAfterSlope - frame.SwimSink * 2d * frame.FrameTime) };
                return;
            }

            // An impulse weakens the pull.
            fall = (float)((double)frame.Gravity * ((c.Flags & MoveFlags.Impulse) != 0 ? 20f : 100f)
                         * body.FallTime * body.FallTime * frame.FrameTime);
        }

        // On the first frame the fixed 8 goes along the fall direction, so on a slope it also
        // moves X and Z.
        c.Position = VectorMath.Sum(c.Position, VectorMath.Scale(fallDirection, fall));
    }

    /// <summary>
    /// One frame of a swimmer's sink unless the creature moved itself, then
    /// it is held no deeper than four fifths of its height under the surface.
    /// </summary>
    private static void ApplySwim(WorldObject body, Creature c, PhysicsFrame frame, float yBefore)
    {
        // A creature that moved itself this frame doesn't sink.
        if ((c.Flags2 & MoveFlags2.Moved) == 0)
        {
            c.Position = c.Position with { Y = (float)(c.Position.Y - (double)frame.SwimSink * frame.FrameTime) };
        }

        body.FallTime = 0f;

        // A Straight creature is never held under the surface.
        if ((c.Flags & MoveFlags.Straight) != 0)
        {
            return;
        }

        // A height of 180 gives a margin of 144.
        float margin = X87.Chop(c.Height * 0.8);
        // The hold applies only when the head was at or above the water line before this frame.
        if (X87.Below((double)yBefore + c.Height, c.WaterY))
        {
            return;
        }

        // With water at 1000 and a height of 180, the creature is raised to at least 856.
        float surface = (float)((double)c.WaterY - margin);
        if (!X87.AboveOrEqual(c.Position.Y, surface))
        {
            c.Position = c.Position with { Y = surface };
        }
    }

    /// <summary>
    /// An idle hovering creature sinks toward its cruise height over the
    /// ground, never below it; in liquid it floats at the surface.
    /// </summary>
    private void ApplyHover(WorldObject body, Creature c, PhysicsFrame frame, bool inLiquid)
    {
        if (inLiquid)
        {
            body.FallTime = 0f;
            FloatAtSurface(c);
            c.SinkTime = 0;
            return;
        }

        // An impulse leaves the hover alone, fall and sink times included.
        if ((c.Flags & MoveFlags.Impulse) != 0)
        {
            return;
        }

        ushort action = c.Action;
        // Other actions hold the current height.
        if (action is 0 or 12)
        {
            int cruise = c.Type?.CruiseHeight ?? 0;
            if (cruise <= 0)
            {
                cruise = DefaultCruiseHeight;
            }

            // The cruise height is measured from the ground under the creature.
            Vec3 target = _seams.AdjustBase(c.Position, cruise, this);
            float targetY = (float)target.Y;

            // This only lowers; a creature below its cruise height isn't raised here.
            if (X87.Above(c.Position.Y, targetY))
            {
                // At 2000 over a target of 1736, with sink 100 and a 0.05 frame, it drops to 1995,
                // and it never passes the target.
                double sunk = c.Position.Y - (double)frame.SwimSink * frame.FrameTime;
                c.Position = c.Position with { Y = X87.AboveOrEqual(sunk, targetY) ? (float)sunk : targetY };
            }
        }

        body.FallTime = 0f;
        c.SinkTime = 0;
    }

    private static void ApplyJump(MoveRequest r, WorldObject body, Creature c, PhysicsFrame frame)
    {
        // Water and hover creatures don't jump; one that only levitates can.
        if ((c.Flags & (MoveFlags.InWater | MoveFlags.Hover)) != 0)
        {
            return;
        }

        if ((body.State & PhysicsState.Jumping) == 0)
        {
            // A jump starts only on the ground with JumpWish set.
            if ((body.State & PhysicsState.OnGround) == 0 || (body.State & PhysicsState.JumpWish) == 0)
            {
                return;
            }

            if ((body.State & PhysicsState.AtCeiling) != 0)
            {
                // A jump started under a ceiling goes straight up.
                body.State |= PhysicsState.NoSideways;
            }

            body.State |= PhysicsState.Jumping;
        }

        // Each frame adds JumpVelocity times the frame time, until UpdateState drops Jumping at a
        // floor or a ceiling.
        c.Position = c.Position with { Y = (float)(frame.JumpVelocity * frame.FrameTime + c.Position.Y) };

        // With no room to the side, the jump goes straight up.
        if ((body.State & PhysicsState.NoSideways) != 0)
        {
            c.Position = c.Position with { X = r.OldPosition.X, Z = r.OldPosition.Z };
        }
    }

    /// <summary>
    /// A creature at a wall it can climb rises; a water climber in water is
    /// held under the surface and never ends below where it started.
    /// </summary>
    private void ApplyWallClimb(MoveRequest r, WorldObject body, Creature c, PhysicsFrame frame,
        float yBefore, float yAfterSlope)
    {
        // AtWall comes from the last move's clip.
        if ((c.Flags & MoveFlags.Hover) != 0
            || (body.State & PhysicsState.AtWall) == 0
            || !_seams.CanClimbWall(r, yAfterSlope))
        {
            return;
        }

        // The climb rises 512 per second, so a 0.05 frame adds 25.6.
        float climbed = (float)(frame.FrameTime * 512d + yAfterSlope);

        if (c.Type?.Class == WaterClimberClass && (c.Flags & MoveFlags.InWater) != 0)
        {
            // The top is 0.8 of the height below the water line. A height of 180 under water at
            // 1000 caps at 856.
            float limit = (float)((double)c.WaterY - (double)(float)X87.Truncate(c.Height * 0.8));
            if (X87.Above(climbed, limit))
            {
                climbed = limit;
            }

            // After the cap, the climb never ends lower than it began.
            if (!X87.AboveOrEqual(climbed, yBefore))
            {
                climbed = yBefore;
            }
        }

        c.Position = c.Position with { Y = climbed };
    }

    /// <summary>
    /// An impulse carries the creature and wears off; once it has nearly
    /// died away the impulse ends.
    /// </summary>
    private static void ApplyImpulse(Creature c, PhysicsFrame frame)
    {
        if ((c.Flags & MoveFlags.Impulse) == 0)
        {
            return;
        }

        // The step is the speed times the frame time.
        float speed = (float)(c.ImpulseSpeed * frame.FrameTime);
        c.Position = VectorMath.Sum(c.Position, VectorMath.Scale(c.ImpulseDirection, speed));

        // The speed loses twice the step: 1000 at a 0.05 frame moves 50 and leaves 900.
        double remaining = c.ImpulseSpeed - speed * 2d;
        c.ImpulseSpeed = (float)remaining;

        // The impulse ends once the next step at this frame time would be under 16, which at 0.05
        // is below speed 320.
        if (!X87.AboveOrEqual(remaining * frame.FrameTime, 16d))
        {
            c.ImpulseSpeed = 0f;
            c.ImpulseDirection = default;
            c.Flags &= ~MoveFlags.Impulse;
        }
    }
}
