using QUAVIRA.Core.Collision;
using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.Physics;
using MoveFlags = QUAVIRA.Core.Physics.MoveFlags;

namespace QUAVIRA.Core.Walking;

/// <summary>
/// The creature per-mobile walk update. Each update moves a creature's mover
/// toward its steer point and returns the locus move for its body.
///
/// <see cref="UpdateMonster"/> walks a free monster — target clearing, thinking,
/// growling, the flight roll, steering and the step — and <see cref="UpdateOrdered"/>
/// walks a commanded party member. Pathfinding, target search, sound, animation and
/// facing are reached through <see cref="PathFinder"/>, <see cref="TargetSearch"/>
/// and <see cref="IWalkSeams"/>.
/// </summary>
public sealed class CreatureWalker
{
    public const int DefaultCruise = 1536;
    private const float Arrived = 32f;
    private const int ThinkMs = 1000;
    private const int RetrySoonMs = 2000;
    private const int RetryLongMs = 5000;
    private const int TargetSearchRadius = 10240;
    private const int FarTarget = 6000;
    private const int NearTarget = 2000;
    private const int MustRunKind = 26;
    private const int SpeciesThatWandersOff = 65;
    private const int NeverWalksType = 33;
    private const short GaitWalk = 0;
    private const short GaitRun = 4;
    private const short GaitFly = 5;
    private const float RunMultiplier = 2.5f;
    private const int AirborneRadius = 128;
    private const int GroundRadius = 768;
    private const float Hover = 1536f;
    private const double RiseRate = 2048d;
    private const double SinkRate = 1024d;
    private const double CeilingMargin = 512d;
    private const int LookMinSeconds = 5;
    private const int LookSpreadSeconds = 8;
    private const short FlyingAnim1 = 33;
    private const short FlyingAnim2 = 31;

    private const int MediumGround = 0;
    private const int MediumHover = 1;
    private const int MediumThin = 2;
    private const int MediumHoverThin = 3;

    private const int ActionStanding = 0;
    private const int ActionWalking = 1;
    private const int ActionPaused = 12;

    private const int AiStraightPath = 16;
    private const int AiWander = 8192;
    private const int AiFlyPreference = 65536;
    private const int AiServerWalk = 1048576;
    private const int AiFlyGrant = 67108864;
    private const int AiForceFly = 134217728;
    private const int AiRoused = 536870912;

    private const int KindFlier = 1;
    private const int KindAnimal = 2;
    private const int KindNoWater = 8;
    private const int KindWaterOnly = 32;
    private const int KindBird = 64;
    private const int KindWater = 128;
    private const int Kind2Paralytic = 1;
    private const int GaitChoosesRun = 8;

    private const byte PathStraight = 1;
    private const byte PathCorner = 3;

    private const int SoundIdle = 0;
    private const int SoundGrowl = 1;

    private readonly QUAVIRA.Core.World.ObjectWorld _world;
    private readonly PathFinder _paths;
    private readonly TargetSearch _targets;
    private readonly IWalkSeams _seams;
    private readonly GameRandom _random;

    public CreatureWalker(
        QUAVIRA.Core.World.ObjectWorld world,
        PathFinder paths,
        TargetSearch targets,
        IWalkSeams seams,
        GameRandom random
    )
    {
        _world = world;
        _paths = paths;
        _targets = targets;
        _seams = seams;
        _random = random;
    }

    /// <summary>
    /// The steering medium of a mover from its hover and head-under flags:
    /// neither bit is ground, hover alone is the flier's medium, head-under
    /// alone is thin, and both is hover over thin.
    /// </summary>
    private static int Medium(Creature c)
    {
        bool hover = (c.Flags & MoveFlags.Hover) != 0;
        bool headUnder = (c.Flags & MoveFlags.HeadUnder) != 0;
        if (!hover)
        {
            return headUnder ? MediumThin : MediumGround;
        }
        return headUnder ? MediumHoverThin : MediumHover;
    }

    /// <summary>
    /// Assumes the slot holds a creature.
    /// </summary>
    private Creature Slot(int slot) => _world.CreatureObjects[slot].Creature!;

    private QUAVIRA.Core.Physics.WorldObject Body(int slot) => _world.CreatureObjects[slot];

    /// <summary>
    /// The free monster update. A creature whose type never walks is left
    /// untouched for the frame and yields null. Otherwise the steering chain —
    /// think, growl, flight roll, steer height, the step and the flying cruise —
    /// runs in order and the returned locus move aims the body.
    /// </summary>
    public WalkMove? UpdateMonster(int mon, int sub, WalkFrame frame, int physics, WalkVoice voice, bool isTalking)
    {
        _paths.Frame = frame;
        Creature creature = Slot(mon);
        Creature mover = Slot(sub);
        QUAVIRA.Core.Physics.WorldObject body = Body(sub);
        // This is the position before any step. The returned move carries it, and the member hover
        // uses it as the starting height for its ceiling test.
        Vec3 collisionBase = mover.Position;
        int medium = MediumGround;

        if (creature.DeathState == 0)
        {
            // Animals, birds, water kinds and paralytics never hold a target.
            CreatureType? type = creature.Type;
            if (type is not null)
            {
                if ((type.KindFlags & KindAnimal) != 0 || (type.KindFlags & KindBird) != 0
                    || (type.KindFlags & KindWater) != 0 || (type.KindFlags2 & Kind2Paralytic) != 0)
                {
                    // -1 means no target throughout this class.
                    creature.Target = -1;
                    creature.TargetFlag = 0;
                }
            }

            // Any action past walking pins the steer point to the body, so the step sees zero
            // distance and takes the arrival path.
            if (mover.Action > ActionWalking)
            {
                mover.SteerPoint = body.CollisionBase;
            }
            else if (mover.PathCost <= 0)
            {
                Think(mon, sub, creature, mover);
            }

            Growl(mon, creature, voice, isTalking);
            // The never-walks check comes after Think and Growl, so such a creature still thinks
            // and growls but never steps or cruises.
            if (type?.TypeId == NeverWalksType)
            {
                return null;
            }

            FlightRoll(mon, sub, mover, frame);
            // The medium is read after FlightRoll, so a take-off or landing rolled this frame
            // steers in its new medium on the same frame.
            medium = Medium(mover);
            Vec3 steer = SteerHeight(mon, sub, creature, mover, medium);
            medium = Medium(mover);
            WalkStep(mon, sub, creature, mover, body, steer, medium, frame, physics, voice);
            // A targeted creature that is not walking keeps facing its target.
            if (creature.Target != -1 && mover.Action != ActionWalking)
            {
                _seams.FaceTarget(sub, creature.Target);
            }
        }
        else if (creature.Type?.TypeId == NeverWalksType)
        {
            return null;
        }

        // For a dead creature the medium is still ground here, so the cruise climb returns at
        // once; only a living hoverer climbs.
        CruiseHeight(mon, sub, creature, mover, medium, frame);
        return new WalkMove(
            body,
            collisionBase,
            (mover.Flags & MoveFlags.Hover) != 0 ? AirborneRadius : GroundRadius,
            (creature.AiFlags & AiStraightPath) != 0 ? PathStraight : PathCorner
        );
    }

    /// <summary>
    /// Choose a wander goal, search for a target (charm and insanity redirect the
    /// search), hand both to the pathfinder and restart the think period.
    /// </summary>
    private void Think(int mon, int sub, Creature creature, Creature mover)
    {
        // Think runs only while PathCost is at most 0, so this holds off the next think until the
        // cost drops again.
        mover.PathCost = ThinkMs;
        if (creature.Kind == MustRunKind || creature.Species == SpeciesThatWandersOff)
        {
            // One chance in eight to reset the goal to the creature's own base.
            if (_random.Next(8) == 0)
            {
                creature.WalkGoal = Body(mon).CollisionBase;
            }
        }

        _paths.Wander(mon);
        // A charm of 1..6 redirects the search; insanity redirects it half the time.
        bool charmTargets = creature.Afflictions[Affliction.Charmed] > 0
            && creature.Afflictions[Affliction.Charmed] <= 6;
        if (creature.Afflictions[Affliction.Insane] != 0 && _random.Next(2) != 0)
        {
            charmTargets = true;
        }

        _targets.Find(mon, charmTargets, TargetSearchRadius);
        // This runs after the search, so the path uses the target just chosen.
        _paths.PathToTarget(sub, mon, creature.Target);
    }

    /// <summary>
    /// While the growl timer runs down nothing happens; otherwise a roused
    /// creature or one near its target may growl, and the timer restarts.
    /// </summary>
    private void Growl(int mon, Creature creature, WalkVoice voice, bool isTalking)
    {
        if (voice.Growl > 0)
        {
            return;
        }

        // A talking creature with a nonzero species stays quiet, but its timer still restarts.
        if (creature.Species == 0 || !isTalking)
        {
            if ((creature.AiFlags & AiRoused) != 0
                || (creature.Target != -1 && creature.WalkDistance < FarTarget))
            {
                // One chance in five.
                if (_random.Next(5) == 3)
                {
                    _seams.Sound(mon, SoundGrowl);
                }
            }
        }

        // The timer restarts at 10000..19999 whether or not a growl played.
        voice.Growl = _random.Next(10000) + 10000;
    }

    /// <summary>
    /// On a crush tick a capable flier rolls against its type's flight
    /// percentage: a hovering one may land, a grounded one may take off.
    /// </summary>
    private void FlightRoll(int mon, int sub, Creature mover, WalkFrame frame)
    {
        if (mover.Action != ActionWalking && mover.Action != ActionStanding && mover.Action != ActionPaused)
        {
            return;
        }

        if ((mover.AiFlags & AiFlyGrant) != 0 && (mover.Type?.FlyChance ?? 0) != 0 && frame.CrushTick)
        {
            // Type cannot be null here because the FlyChance test above needs it.
            byte chance = mover.Type!.FlyChance;
            if ((mover.Flags & MoveFlags.Hover) != 0)
            {
                // A 1-in-30 tick roll followed by a percentage. With chance 40, a hoverer lands on
                // 41..99 (59%), while a grounded flier takes off on 0..39 (40%).
                if (_random.Next(30) == 15 && _random.Next(100) > chance)
                {
                    if (mover.Action == ActionWalking)
                    {
                        mover.Gait = GaitWalk;
                    }
                    Land(sub, mover);
                }
            }
            else if (_random.Next(30) == 15 && _random.Next(100) < chance)
            {
                if (mover.Action == ActionWalking)
                {
                    mover.Gait = GaitFly;
                }
                TakeOff(sub, mover);
            }
        }
    }

    /// <summary>
    /// The medium resolution of the steer point: on the ground the steer Y drops
    /// to the body's; for a flier the steer base is lifted to the cruise height,
    /// never below the steer point and, without a target or when wandering or
    /// forced to fly, never above the body.
    /// </summary>
    private Vec3 SteerHeight(int mon, int sub, Creature creature, Creature mover, int medium)
    {
        Vec3 steer = mover.SteerPoint;
        if (medium == MediumGround)
        {
            return steer with { Y = Body(sub).CollisionBase.Y };
        }

        if (medium == MediumHover)
        {
            float height = FlierHeight(Body(sub), mover);
            steer = _seams.Ground.AdjustBase(steer, height);
            // Lifting never drops the steer below the stored steer point. The clamp below then
            // caps it at the body height for untargeted, wandering or forced fliers.
            if (steer.Y < mover.SteerPoint.Y)
            {
                steer = steer with { Y = mover.SteerPoint.Y };
            }

            if (creature.Target == -1
                || (creature.AiFlags & AiWander) != 0
                || (mover.AiFlags & AiForceFly) != 0)
            {
                if (steer.Y > Body(sub).CollisionBase.Y)
                {
                    steer = steer with { Y = Body(sub).CollisionBase.Y };
                }
            }
        }

        // The moved flag is set for any hover medium or any targeted creature, even on the ground.
        if (medium == MediumHover || creature.Target != -1)
        {
            mover.Flags2 |= MoveFlags2.Moved;
        }

        return steer;
    }

    /// <summary>
    /// The type's cruise height, <see cref="DefaultCruise"/> when the type has
    /// none, lifted by the object's model lift.
    /// </summary>
    private static float FlierHeight(QUAVIRA.Core.Physics.WorldObject body, Creature mover)
    {
        // A null type or a non-positive cruise height falls back to 1536. Example: height 0 with
        // lift 200 gives 1736.
        int wanted = mover.Type?.CruiseHeight > 0 ? mover.Type!.CruiseHeight : 0;
        if (wanted <= 0)
        {
            wanted = DefaultCruise;
        }
        return X87.Chop((double)wanted + (double)body.ModelLift);
    }

    /// <summary>
    /// The step loop: the arrival clamp, the walk start, the gait choice, the
    /// turn toward the steer point and the distance-limited step.
    /// </summary>
    private void WalkStep(
        int mon,
        int sub,
        Creature creature,
        Creature mover,
        QUAVIRA.Core.Physics.WorldObject body,
        Vec3 steer,
        int medium,
        WalkFrame frame,
        int physics,
        WalkVoice voice
    )
    {
        Vec3 to = VectorMath.Delta(body.CollisionBase, steer);
        float distance = (float)X87.Sqrt(VectorMath.Dot(to, to));
        int pathCost = 0;
        // A zero walk speed counts as arrived. The 5000 ms path cost holds off the next think, and
        // the steer point is reset to the body.
        if (mover.WalkSpeed == 0f)
        {
            distance = 0f;
            pathCost = RetryLongMs;
            mover.SteerPoint = body.CollisionBase;
        }

        CreatureType? type = mover.Type;
        // A steer point in a medium the type cannot walk waits and retries.
        if (X87.BitsAbove(distance, Arrived))
        {
            bool waterSteer = _seams.IsWater(mover.SteerPoint, sub);
            if (waterSteer
                    ? (type!.KindFlags & KindNoWater) == 0 && (type.KindFlags & KindWaterOnly) == 0
                    : (type!.KindFlags & KindNoWater) != 0 && (type.KindFlags & KindWaterOnly) == 0)
            {
                distance = 0f;
                pathCost = RetrySoonMs;
                mover.SteerPoint = body.CollisionBase;
            }
        }

        // Within Arrived (32) is arrival. The distances zeroed above also end here with their
        // retry cost.
        if (!X87.BitsAbove(distance, Arrived))
        {
            // The path cost is 0 unless one of the retries above set 5000 or 2000.
            ArriveOrLand(sub, mover, frame, physics, pathCost);
            return;
        }

        if (medium != MediumGround)
        {
            mover.Flags2 |= MoveFlags2.Moved;
        }
        if (mover.Action == ActionStanding && mover.WalkSpeed > 0f)
        {
            StartWalking(sub, mover);
        }

        if (mover.Action != ActionWalking)
        {
            // A non-flier kind left at a flying animation without the fly grant lands.
            short anim = mover.AnimSeq;
            if ((anim == FlyingAnim2 || anim == FlyingAnim1)
                && (type!.KindFlags & KindFlier) == 0
                && (mover.AiFlags & AiFlyGrant) == 0
                && type.FlyChance != 0)
            {
                mover.Gait = GaitWalk;
                Land(sub, mover);
            }
            return;
        }

        // A non-roused mover whose animation has finished restarts the walk cycle.
        if ((mover.AiFlags & AiRoused) == 0 && _seams.AnimationDone(mover.AnimSeq))
        {
            mover.ActionArg = 1;
            mover.Gait = GaitWalk;
            _seams.Animate(sub, WalkAnimation.Walk);
        }

        // Type is taken as non-null from here on.
        ChooseGait(mon, sub, creature, mover, type!, frame);
        IdleSound(mon, creature, voice);

        if (!CanStepAfterTurn(sub, mover, body, steer, to, medium))
        {
            return;
        }

        float speed = mover.WalkSpeed;
        if (mover.Gait == GaitRun)
        {
            speed = speed * RunMultiplier;
        }
        // Example: FrameMs 16, WalkSpeed 100 running (×2.5 = 250) and UpdateFrequency 128 give a
        // travel of 31.25.
        float travel = (float)((double)frame.FrameMs * speed / frame.UpdateFrequency);
        int distanceInt = X87.Chop(distance);
        // The distance is truncated before the comparison. A step that would reach or pass the
        // steer point, or one inside Arrived, snaps instead.
        if (!(distanceInt < travel) && distanceInt > Arrived)
        {
            // The direction aims at the stored steer point, not at the height-adjusted steer, so
            // the vertical part follows the stored Y.
            Vec3 direction = VectorMath.Normalized(VectorMath.Delta(body.CollisionBase, mover.SteerPoint));
            Vec3 displacement = VectorMath.Scale(direction, travel);
            mover.Position = VectorMath.Sum(mover.Position, displacement);
            // A mostly downward move marks the mover as moving straight.
            if (displacement.Y < 0f
                && X87.Abs(displacement.X) < X87.Abs(displacement.Y)
                && X87.Abs(displacement.Z) < X87.Abs(displacement.Y))
            {
                mover.Flags |= MoveFlags.Straight;
            }
        }
        else
        {
            mover.PathCost = 0;
            // Only X and Z snap; Y keeps its value. PathCost 0 makes the next update think and
            // path again.
            mover.Position = mover.Position with { X = mover.SteerPoint.X, Z = mover.SteerPoint.Z };
        }
    }

    /// <summary>Clear the hover flag and play the landing animation.</summary>
    private void Land(int sub, Creature mover)
    {
        mover.Flags &= ~MoveFlags.Hover;
        _seams.Animate(sub, WalkAnimation.Landing);
    }

    /// <summary>Set the hover flag and play the take-off animation.</summary>
    private void TakeOff(int sub, Creature mover)
    {
        mover.Flags |= MoveFlags.Hover;
        _seams.Animate(sub, WalkAnimation.TakeOff);
    }

    /// <summary>The standing-to-walking transition.</summary>
    private void StartWalking(int sub, Creature mover)
    {
        mover.Action = ActionWalking;
        mover.ActionArg = 1;
        mover.Gait = GaitWalk;
        mover.PhaseClock = 0u;
        _seams.Animate(sub, WalkAnimation.Walk);
    }

    /// <summary>
    /// The arrival clamp. A server-walked mover does nothing where this side is not
    /// the authority. A walking mover takes the next path cost; a non-flier kind at
    /// a flying animation without the fly grant stands and lands, and any other
    /// mover stops walking.
    /// </summary>
    private void ArriveOrLand(int sub, Creature mover, WalkFrame frame, int physics, int pathCostNext)
    {
        bool serverWalk = (mover.AiFlags & AiServerWalk) != 0;
        // A non-authority side leaves a server-walked mover untouched, including its path cost.
        if (!frame.HereIsAuthority && serverWalk)
        {
            return;
        }

        if (mover.Action == ActionWalking)
        {
            mover.PathCost = pathCostNext;
        }

        CreatureType? type = mover.Type;
        short anim = mover.AnimSeq;
        if ((anim == FlyingAnim2 || anim == FlyingAnim1)
            && (type!.KindFlags & KindFlier) == 0
            && (mover.AiFlags & AiFlyGrant) == 0
            && type.FlyChance != 0)
        {
            if (mover.Action == ActionWalking)
            {
                mover.Action = ActionStanding;
                mover.ActionArg = 0;
                mover.PhaseClock = 0x0u;
                mover.Gait = GaitWalk;
            }
            Land(sub, mover);
            return;
        }

        StopWalk(sub, mover, physics);
    }

    /// <summary>
    /// Stand a walking mover up with the ready animation. A standing mover outside
    /// its idle loop (230..232) returns to the ready animation once its sequence is
    /// not done or physics is active.
    /// </summary>
    private void StopWalk(int sub, Creature mover, int physics)
    {
        if (mover.Action == ActionWalking)
        {
            mover.Action = ActionStanding;
            mover.ActionArg = 0;
            mover.Gait = GaitWalk;
            mover.PhaseClock = 0x0u;
            _seams.ReadyAnimation(sub);
            return;
        }

        // Movers that are not standing, or are in sequences 230..232, are left as they are.
        bool settled = mover.Action != ActionStanding
            || (mover.AnimSeq >= 230 && mover.AnimSeq <= 232);
        if (settled)
        {
            return;
        }

        // A finished sequence with no physics is left alone. Otherwise the ready animation
        // restarts.
        if (_seams.AnimationDone(mover.AnimSeq) && physics == 0)
        {
            return;
        }

        _seams.ReadyAnimation(sub);
    }

    /// <summary>
    /// The gait ladder: a capable non-flier kind without the fly grant may land
    /// from flight or, with the fly preference while walking, take off — both
    /// rolled on the crush tick against the flight percentage. Any other type
    /// whose gait flags allow it chooses between walking and running.
    /// </summary>
    private void ChooseGait(int mon, int sub, Creature creature, Creature mover, CreatureType type, WalkFrame frame)
    {
        if ((type.KindFlags & KindFlier) == 0
            && (mover.AiFlags & AiFlyGrant) == 0
            && type.FlyChance != 0)
        {
            // The take-off branch below runs only for a walking mover with the fly preference; any
            // other gait can only try to land.
            if (mover.Gait != GaitWalk || (mover.AiFlags & AiFlyPreference) == 0)
            {
                if (mover.Gait == GaitFly)
                {
                    int chance = creature.Target != -1 && type.CruiseHeight > creature.WalkDistance ? 0 : 20;
                    if (frame.CrushTick && _random.Next(chance) == 0 && _random.Next(100) >= type.FlyChance)
                    {
                        mover.Gait = GaitWalk;
                        Land(sub, mover);
                    }
                }
            }
            else
            {
                // A target more than twice the cruise height away raises take-off odds from 1 in
                // 20 to 1 in 6. With cruise 1536, that means beyond 3072.
                int chance = creature.Target != -1 && 2 * type.CruiseHeight < creature.WalkDistance ? 6 : 20;
                if (frame.CrushTick && _random.Next(chance) == 0 && _random.Next(100) < type.FlyChance)
                {
                    mover.Gait = GaitFly;
                    TakeOff(sub, mover);
                }
            }
        }
        else if ((type.GaitFlags & GaitChoosesRun) != 0)
        {
            ChooseRunning(sub, creature, mover, MustRunKind);
        }
    }

    /// <summary>
    /// A walker runs on a far target, or with no target when it is of the
    /// must-run kind; a runner walks again on a near target, or with no target
    /// when it is not of that kind.
    /// </summary>
    private void ChooseRunning(int sub, Creature creature, Creature mover, int mustRunKind)
    {
        if (mover.Gait == GaitWalk)
        {
            if (creature.Target != -1 && creature.WalkDistance > FarTarget
                || creature.Target == -1 && mover.Kind == mustRunKind)
            {
                mover.Gait = GaitRun;
                _seams.Animate(sub, WalkAnimation.Run);
            }
        }
        else if (mover.Gait == GaitRun
                 && (creature.Target == -1 && mover.Kind != mustRunKind
                     || creature.Target != -1 && creature.WalkDistance < NearTarget))
        {
            mover.Gait = GaitWalk;
            _seams.Animate(sub, WalkAnimation.Walk);
        }
    }

    /// <summary>
    /// The idle voice: once its timer runs down, a roused creature or one near
    /// its target makes its idle sound, and the timer restarts.
    /// </summary>
    private void IdleSound(int mon, Creature creature, WalkVoice voice)
    {
        if (voice.Idle > 0)
        {
            return;
        }
        if ((creature.AiFlags & AiRoused) != 0
            || (creature.Target != -1 && creature.WalkDistance < FarTarget))
        {
            _seams.Sound(mon, SoundIdle);
        }
        // Restarts at 10000..19999 even when no sound played.
        voice.Idle = _random.Next(10000) + 10000;
    }

    /// <summary>
    /// Turn the mover to the steer point once the horizontal delta exceeds one
    /// unit, refusing the step when the turn fails; a roused mover or one off the
    /// ground medium always steps.
    /// </summary>
    private bool CanStepAfterTurn(
        int sub,
        Creature mover,
        QUAVIRA.Core.Physics.WorldObject body,
        Vec3 steer,
        Vec3 delta,
        int medium
    )
    {
        // Starting at 1 lets a mover whose horizontal delta is within one unit step without
        // turning. A negative Turn result refuses the step.
        int turned = 1;
        if (X87.Abs(delta.X) > 1d || X87.Abs(delta.Z) > 1d)
        {
            int heading = PartyMovement.CreatureMotion.Heading(
                X87.Chop(body.CollisionBase.X),
                X87.Chop(body.CollisionBase.Z),
                X87.Chop(steer.X),
                X87.Chop(steer.Z)
            );
            turned = _seams.Turn(sub, heading);
        }
        // A roused or airborne mover steps even if the turn failed.
        if ((mover.AiFlags & AiRoused) != 0 || medium != MediumGround)
        {
            turned = 1;
        }
        return turned >= 0;
    }

    /// <summary>
    /// A hovering mover that is free to cruise and neither paralysed nor asleep
    /// climbs toward its cruise height at <see cref="RiseRate"/> per second, never
    /// lower than half the cruise height below it.
    /// </summary>
    private void CruiseHeight(int mon, int sub, Creature creature, Creature mover, int medium, WalkFrame frame)
    {
        // A targeted creature keeps its height unless it is forced to fly.
        if (medium != MediumHover
            || creature.Target != -1 && (mover.AiFlags & AiForceFly) == 0
            || mover.Afflictions[Affliction.Paralyzed] != 0
            || mover.Afflictions[Affliction.Asleep] != 0)
        {
            return;
        }

        // Both a null type and a non-positive cruise height end at 1536.
        int cruiseHeight = mover.Type?.CruiseHeight ?? DefaultCruise;
        if (cruiseHeight <= 0)
        {
            cruiseHeight = DefaultCruise;
        }
        Vec3 target = _seams.Ground.AdjustBase(mover.Position, cruiseHeight);
        if (mover.Position.Y < target.Y)
        {
            float newY = (float)(mover.Position.Y + frame.FrameSeconds * RiseRate);
            // The floor is half the cruise height below the target. Example: target.Y 2000 with
            // cruise 1536 gives 1232, so a mover at 500 jumps straight to 1232. It otherwise rises
            // about 33 units in a 0.016 s frame.
            float floor = (float)((double)target.Y - cruiseHeight / 2);
            if (newY < floor)
            {
                newY = floor;
            }
            else if (newY > target.Y)
            {
                newY = target.Y;
            }
            mover.Position = mover.Position with { Y = newY };
        }
    }

    /// <summary>
    /// The commanded party member update: a charmed or insane member re-picks its
    /// target, the member paths to its target, steps, faces its locked target and,
    /// when hovering, holds its flying height. <paramref name="readyLook"/> is the
    /// idle look-around timer.
    /// </summary>
    public WalkMove UpdateOrdered(int mon, int sub, WalkFrame frame, int physics, ref int readyLook)
    {
        _paths.Frame = frame;
        Creature creature = Slot(mon);
        Creature mover = Slot(sub);
        QUAVIRA.Core.Physics.WorldObject body = Body(sub);
        Vec3 collisionBase = mover.Position;
        int medium = MediumGround;

        if (creature.DeathState == 0)
        {
            // The `|` is not short-circuiting, so the insane check and its 2-way roll run even
            // when a charm above 6 already decides the search. Random draws therefore stay the
            // same whichever branch wins. Here the charm threshold is the opposite of Think's 1..6
            // range.
            if (mover.PathCost <= 0
                && (creature.Afflictions[Affliction.Charmed] > 6
                    | (creature.Afflictions[Affliction.Insane] != 0 && _random.Next(2) != 0)))
            {
                _targets.Find(mon, false, TargetSearchRadius);
            }

            medium = Medium(mover);
            if (mover.Action > ActionWalking)
            {
                mover.SteerPoint = body.CollisionBase;
            }
            else if (mover.PathCost <= 0)
            {
                mover.PathCost = ThinkMs;
                _paths.PathToTarget(sub, mon, creature.Target);
            }

            Vec3 steer = SteerHeight(mon, sub, creature, mover, medium);
            OrderedStep(mon, sub, creature, mover, body, steer, medium, frame, physics, ref readyLook);
            // A locked target clears while walking, or once FaceTarget returns 0 or more.
            if (creature.LockedTarget != -1 && (mover.Action == ActionWalking || _seams.FaceTarget(sub, creature.LockedTarget) >= 0))
                creature.LockedTarget = -1;
        }

        if (medium == MediumHover)
        {
            Hover1(mover, body, frame, collisionBase, creature);
        }

        return new WalkMove(
            body,
            collisionBase,
            768f,
            (creature.AiFlags & AiStraightPath) != 0 ? PathStraight : PathCorner
        );
    }

    /// <summary>
    /// The member step. On arrival the mover stops walking (where this side may
    /// move it) and a standing member at animation 0 counts down its look-around
    /// timer; otherwise the mover starts walking, turns and steps toward the
    /// steer point at the walk or run rate, spending its move budget on ramping
    /// frames.
    /// </summary>
    private void OrderedStep(
        int mon,
        int sub,
        Creature creature,
        Creature mover,
        QUAVIRA.Core.Physics.WorldObject body,
        Vec3 steer,
        int medium,
        WalkFrame frame,
        int physics,
        ref int readyLook
    )
    {
        Vec3 to = VectorMath.Delta(body.CollisionBase, steer);
        float distance = (float)X87.Sqrt(VectorMath.Dot(to, to));
        if (!X87.BitsAbove(distance, Arrived))
        {
            bool clearDoor = (mover.AiFlags & AiServerWalk) == 0;
            // The mover stops unless this side is not the authority and the mover is
            // server-walked.
            if (frame.HereIsAuthority || clearDoor)
            {
                if (mover.Action == ActionWalking)
                {
                    mover.PathCost = 0;
                }
                StopWalk(sub, mover, physics);
            }
            // The look-around reads the commanding creature's action and animation, not the
            // mover's.
            if (creature.Action == ActionStanding && creature.AnimSeq == 0)
            {
                if (readyLook <= frame.FrameMs)
                {
                    // Next(8) + 5 gives 5..12 s, i.e. 5000..12000 ms.
                    readyLook = ThinkMs * (_random.Next(LookSpreadSeconds) + LookMinSeconds);
                    _seams.LookAround(mon);
                }
                else
                {
                    readyLook -= frame.FrameMs;
                }
            }
            return;
        }

        if (medium != MediumGround)
        {
            mover.Flags2 |= MoveFlags2.Moved;
        }
        if (mover.Action == ActionStanding)
        {
            StartWalking(sub, mover);
        }

        if (mover.Action != ActionWalking)
        {
            return;
        }

        if (_seams.AnimationDone(mover.AnimSeq) || physics != 0)
        {
            _seams.Animate(sub, WalkAnimation.Walk);
        }
        ChooseMemberGait(sub, creature, mover);

        bool step = true;
        if (X87.Abs(to.X) > 1d || X87.Abs(to.Z) > 1d)
        {
            int heading = PartyMovement.CreatureMotion.Heading(
                X87.Chop(body.CollisionBase.X),
                X87.Chop(body.CollisionBase.Z),
                X87.Chop(steer.X),
                X87.Chop(steer.Z)
            );
            step = _seams.Turn(sub, heading) >= 0;
        }
        if (medium != MediumGround)
        {
            step = true;
        }
        if (!step)
        {
            return;
        }

        int gaitRadius = mover.Gait == GaitRun
            ? 256
            : 128;
        int distanceInt = X87.Chop(distance);
        // Member steps ignore WalkSpeed: the rate is a fixed 128, or 256 when running. Example:
        // FrameMs 16 and UpdateFrequency 128 give 16 units walking and 32 running.
        int move = X87.Chop((float)((double)(frame.FrameMs * gaitRadius) / frame.UpdateFrequency));
        if (move <= distanceInt && distanceInt > Arrived)
        {
            Vec3 direction = VectorMath.Normalized(VectorMath.Delta(body.CollisionBase, mover.SteerPoint));
            Vec3 displacement = VectorMath.Scale(direction, move);
            mover.Position = VectorMath.Sum(mover.Position, displacement);
            // A mostly downward move marks the mover as moving straight.
            int verticalMove = X87.Chop(X87.Abs(displacement.Y));
            if (displacement.Y < 0f
                && X87.Abs(displacement.X) < verticalMove
                && X87.Abs(displacement.Z) < verticalMove)
            {
                mover.Flags |= MoveFlags.Straight;
            }
        }
        else
        {
            // The step stops at the steer point.
            mover.PathCost = 0;
            mover.Position = mover.Position with { X = mover.SteerPoint.X, Z = mover.SteerPoint.Z };
        }

        // This only happens on ramping frames where the shorter of the step and the remaining
        // distance exceeds the budget. The whole part is added back, e.g. a budget of 2.5 becomes
        // 4.5.
        if (frame.Ramping && (double)Math.Min(move, distanceInt) > creature.MoveBudget)
        {
            int whole = X87.Chop(creature.MoveBudget);
            _seams.AdvanceJumpClock(mon);
            creature.MoveBudget = (float)((double)whole + creature.MoveBudget);
        }
    }

    /// <summary>
    /// The member gait rule: a walker past the far distance starts running, and a
    /// runner with no target or a near one falls back to walking.
    /// </summary>
    private void ChooseMemberGait(int sub, Creature creature, Creature mover)
    {
        if (mover.Gait == GaitWalk)
        {
            if (creature.Target != -1 && creature.WalkDistance > FarTarget)
            {
                mover.Gait = GaitRun;
                _seams.Animate(sub, WalkAnimation.Run);
            }
        }
        else if (mover.Gait == GaitRun
                 && (creature.Target == -1 || creature.WalkDistance < NearTarget))
        {
            mover.Gait = GaitWalk;
            _seams.Animate(sub, WalkAnimation.Walk);
        }
    }

    /// <summary>
    /// The member hover: with the target base held at <see cref="Hover"/>, a free
    /// mover below it rises at <see cref="RiseRate"/> per second, and a mover above
    /// the ceiling sinks at <see cref="SinkRate"/> when it started well above it,
    /// or is held just under it otherwise.
    /// </summary>
    private void Hover1(
        Creature mover,
        QUAVIRA.Core.Physics.WorldObject body,
        WalkFrame frame,
        Vec3 before,
        Creature creature
    )
    {
        Vec3 target = _seams.Ground.AdjustBase(mover.Position, Hover);
        if (creature.Target == -1 || (mover.AiFlags & AiForceFly) != 0)
        {
            if (mover.Afflictions[Affliction.Paralyzed] == 0
                && mover.Afflictions[Affliction.Asleep] == 0
                && mover.Position.Y < target.Y)
            {
                float newY = (float)(mover.Position.Y + frame.FrameSeconds * RiseRate);
                // 768 is half of Hover, matching the half-height floor of the monster climb.
                float floor = (float)(target.Y - 768d);
                if (newY < floor)
                {
                    newY = floor;
                }
                else if (newY > target.Y)
                {
                    newY = target.Y;
                }
                mover.Position = mover.Position with { Y = newY };
            }
        }

        double cruise = target.Y + (double)Hover;
        if (mover.Position.Y > cruise)
        {
            // The test uses the height from the start of the update. Example: target.Y 2000 puts
            // the ceiling at 3536. A mover that began at 4100 (above 4048) sinks at 1024 per
            // second and stops at 3536. One that began at 3800 is set to 3535 straight away.
            if (before.Y > cruise + CeilingMargin)
            {
                float newY = (float)(mover.Position.Y - frame.FrameSeconds * SinkRate);
                mover.Position = mover.Position with { Y = newY < cruise ? (float)cruise : newY };
            }
            else
            {
                mover.Position = mover.Position with { Y = (float)(cruise - 1d) };
            }
        }
    }
}
