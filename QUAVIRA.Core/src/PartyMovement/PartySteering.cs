/*
 * Moves one party member, or the creature it rides, by a requested step and turn for one frame.
 * ProcessMoveInput calls MoveInTheWorld, which clears path state, turns the mover, senses its
 * medium and applies the step. It then keeps a hovering body under a ceiling and passes the move
 * to the collision code through the seams. After that it reports sound facts, tracks falling and
 * landing, and switches ready, walk and run animations. The returned length either drains the
 * rider's move budget in a ramping frame or builds toward a random encounter. Shared state sits in
 * PartyMotion and on each creature: budget, fall start and the top AiFlags bit that marks a fall.
 */
using System;
using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Collision;
using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.Physics;
using MoveFlags = QUAVIRA.Core.Physics.MoveFlags;
using QUAVIRA.Core.World;

namespace QUAVIRA.Core.PartyMovement
{
    /// <summary>
    /// Movement, turning, the fall, and the standing still: the route from a requested step
    /// to a body's new place in the world.
    /// </summary>
    public sealed class PartySteering
    {
        private ObjectWorld world;
        private Party party;
        private PartyMotion state;
        private BodyInertia body;
        private IPartySeams seams;

        private const byte MountAnimal = 2;
        private const byte Ship = 64;
        private const int Unset = -1;
        /// <summary>
        /// The sign bit of AiFlags marks a creature as falling; masking with int.MaxValue clears
        /// only that bit.
        /// </summary>
        private const int FallingFlag = int.MinValue;
        private const float RunFactor = 2f;
        private const float FleetFactor = 1.2f;
        private const float MoveRadius = 768f;
        private const byte WalkMode = 3;
        private const int BlockedBit = 8;
        /// <summary>
        /// HoldUnderCeiling uses these: the ceiling is the AdjustBase result at a rise of 1536,
        /// plus 1536. A body that started within 512 above it snaps just under, and a higher one
        /// sinks at 1024 units per second.
        /// </summary>
        private const float HoverCeiling = 1536f;
        private const double HoverSoftBand = 512d;
        private const double BelowCeiling = -1d;
        private const double HoverPushSpeed = 1024d;
        /// <summary>
        /// Fall thresholds in world units: a fall starts and a landing thuds from 512, a scream is
        /// armed from 2048 above ground and played once the drop reaches 1024, and damage starts at
        /// 2048.
        /// </summary>
        private const int FallStartHeight = 512;
        private const int FallScreamHeight = 2048;
        private const int FallScreamLand = 1024;
        private const int FallHurtHeight = 2048;
        private const int SplashSound = 50;
        private const int ScreamSound = 675;
        private const int ThudIndoors = 686;
        /// <summary>
        /// Camera pitch is clamped to plus or minus 290.
        /// </summary>
        private const float PitchLimit = 290f;
        private const float BudgetScale = 16f;
        private const float BudgetDouble = 2f;
        private const float PhaseScale = 0.0001f;
        private const float JumpClockMs = 2000f;
        private const double GetWet = 0.75;
        private const float BelowFeet = -32f;
        /// <summary>
        /// Leaf contents codes that WaterBelow maps to water kinds 1 and 2.
        /// </summary>
        private const int InWater = -3;
        private const int InSecondLiquid = -5;
        private const int OpenLeaf = -1;
        private const byte HoverCopy = 2;

        public PartySteering(ObjectWorld world, Party party, PartyMotion state, BodyInertia body, IPartySeams seams)
        {
            this.world = world;
            this.party = party;
            this.state = state;
            this.body = body;
            this.seams = seams;
        }

        /// <summary>
        /// Applies one frame of input for a member. In a ramping frame the length moved is paid
        /// from the rider's MoveBudget. Otherwise it is added to MoveAccum, and once that passes
        /// frame.EncounterDistance it resets to 0 and a random encounter is asked for.
        /// </summary>
        public void ProcessMoveInput(int member, SteeringVectors v, PartyFrame frame)
        {
            var rider = CreatureOf(member);
            // A waiting or not-alive rider gets a zero step, but its turn still applies.
            if (rider.Action == CreatureAction.Waiting || rider.DeathState != DeathStates.Alive)
                v.Step = default;

            if (frame.Ramping)
            {
                // A step longer than the remaining budget first refills every member's budget,
                // marks the rider's player group and resets the jump clock. The old budget's
                // chopped whole part is added on top: e.g. an old 3.7 chops to 3, and a refill of
                // 320 gives 323.
                if (X87.Above(VectorMath.Magnitude(v.Step), rider.MoveBudget))
                {
                    int whole = X87.Chop(rider.MoveBudget);
                    MaxMoveJumpClock(member, flag: true, frame);
                    rider.MoveBudget = (float)((double)whole + rider.MoveBudget);
                }
                float moved = MoveInTheWorld(member, v, frame);
                rider.MoveBudget -= moved;
                // After paying, a budget that went below zero is set to 0, so an overlong step
                // leaves no debt.
                if (X87.Above(0.0, rider.MoveBudget)) rider.MoveBudget = 0.0f;
            }
            else
            {
                state.MoveAccum = MoveInTheWorld(member, v, frame) + state.MoveAccum;
                if (X87.Below(frame.EncounterDistance, state.MoveAccum))
                { state.MoveAccum = 0.0f; seams.RandomEncounter(member); }
            }
        }

        /// <summary>
        /// Refills each party member's MoveBudget to WalkSpeed times 32 (e.g. 10 gives 320). With
        /// flag set, it also gives AiFlags bit 131072 to members sharing who's Player. The auto
        /// jump clock becomes roughly a fifth of frame.PhaseMultiplier (times about 0.0001, then
        /// 2000), chopped to an int.
        /// </summary>
        public void MaxMoveJumpClock(int who, bool flag, PartyFrame frame)
        {
            int player = CreatureOf(who).Player;
            foreach (int member in world.Party)
            {
                var creature = CreatureOf(member);
                creature.MoveBudget = (float)(creature.WalkSpeed * 16.0 * 2.0);
                if (flag && creature.Player == player) creature.AiFlags |= 131072;
            }
            state.AutoJumpClock = X87.Chop(frame.PhaseMultiplier * 9.999999747378752e-05 * 2000.0);
        }

        /// <summary>
        /// Moves the member, or its host when riding, and returns the length moved after collision
        /// with any downward part left out. Callers pay that length from budgets or add it to
        /// encounter counts.
        /// </summary>
        public float MoveInTheWorld(int member, SteeringVectors v, PartyFrame frame)
        {
            var pm = CreatureOf(member);
            // Clears the 0x02 bit of Flags2; further down, the Moved flag is set only for a
            // hovering step of real size.
            pm.Flags2 &= unchecked((MoveFlags2)0xFD);
            short host = pm.Riding;

            // On a dead host the rider can only look around: the camera and yaw update, pitch and
            // roll are dropped, nothing moves and 0 is returned.
            if (host != Unset && CreatureOf(host).DeathState == DeathStates.Dead)
            {
                UpdateCameraRotation(member, v.Turn);
                v.Turn = v.Turn with { X = 0.0f, Z = 0.0f };
                pm.Angles = VectorMath.Sum(pm.Angles, v.Turn);
                CreatureMotion.UpdateMatrix(pm);
                return 0.0f;
            }

            // A member carrying an order does not move this frame; any nonzero step or turn
            // cancels the order, yet 0 is still returned.
            if (state.OrderType[member] != (short)OrderType.None)
            {
                if (AnyBits(v.Step) || AnyBits(v.Turn)) ClearOrders(member);
                return 0.0f;
            }

            Array.Clear(pm.PathState);
            int moving = member;
            Creature mover = pm;
            bool isMount = false, isShip = false;
            // When riding, the host is the body that turns and moves. isMount needs KindFlags bit
            // 2 and a living host, isShip needs bit 64, and both only feed the movement sound.
            if (host != Unset)
            {
                moving = host;
                mover = CreatureOf(host);
                var kind = mover.Type;
                if (kind != null)
                {
                    isMount = (kind.KindFlags & MountAnimal) != 0 && mover.DeathState != DeathStates.Dead;
                    isShip = (kind.KindFlags & Ship) != 0;
                }
                mover.Flags2 &= unchecked((MoveFlags2)0xFD);
                Array.Clear(mover.PathState);
            }
            var hostBody = world.CreatureObjects[moving];

            // Turning comes first so the step is rotated by the new orientation.
            Turn(member, moving, pm, mover, hostBody, v);
            Vec3 old = mover.Position;
            var (physics, mediumChanged) = SensePhysics(mover, hostBody);
            if (mediumChanged) state.PanelDirty[member] = true;
            bool running = Step(member, mover, hostBody, v, frame, physics);
            int hover = HoverMode(mover.Flags);
            if (hover != 0 && X87.BelowOrEqual(1.0, X87.Abs(v.Step.Y) + X87.Abs(v.Step.X) + X87.Abs(v.Step.Z)))
                mover.Flags2 |= MoveFlags2.Moved;
            // Pitch and roll set during Turn are zeroed after the step, leaving only yaw on the
            // body.
            mover.Angles = new Vec3(0.0f, mover.Angles.Y, 0.0f);
            if (hover == 1) HoldUnderCeiling(mover, old, frame);
            // LastStep is the step as asked, before seams.Move corrects the position.
            mover.LastStep = VectorMath.Delta(old, mover.Position);

            var request = new MoveRequest { OldPosition = old, Object = hostBody, Radius = MoveRadius, Mode = WalkMode };
            seams.Move(request);
            seams.AfterMove(member, moving);
            // Head bob stays on unless the move reported wall bit 8.
            body.DoBob = (request.WallHit & BlockedBit) == 0 ? 1 : 0;

            // delta is measured again after collision, so falls and lengths use the corrected
            // position.
            Vec3 delta = VectorMath.Delta(old, mover.Position);
            float fallen = delta.Y;
            // Only slots 0 to 5 have DeltaMove entries.
            if (member < 6) state.DeltaMove[member] = delta;
            // Hover mode 1 and any downward motion drop the vertical part, so length counts
            // horizontal travel and climbing only. E.g. a corrected delta of (3, -4, 4) gives
            // length 5, while (3, 4, 0) gives length 5 and ground 3.
            if (hover == 1 || X87.Above(0.0, delta.Y))
                delta = new Vec3(delta.X, 0.0f, delta.Z);
            float length = (float)VectorMath.Magnitude(delta);
            float ground = (float)VectorMath.Magnitude(new Vec3(delta.X, 0.0f, delta.Z));

            int area = seams.AreaAt(mover.Position);
            Vec3 underTerrain = seams.Ground.AdjustBase(mover.Position, 0.0f);
            // Water under the terrain-adjusted point: 0 for none, 1 or 2 for the water kinds, with
            // waterY as its surface.
            int water = WaterBelow(underTerrain, out float waterY);
            seams.MovementSound(new MovementSoundFacts(
                member, moving, water, waterY, area, length, ground, running,
                isMount, isShip, pm.Position.Y,
                HeadDepth(pm, mover)));

            // Fall runs after collision so it sees the corrected height and whether the body now
            // stands on ground.
            Fall(member, mover, hostBody, hover, fallen, underTerrain.Y, water, waterY, area);
            Gait(mover, moving, length, running, mediumChanged);

            return length;
        }

        /// <summary>
        /// Below 8 units, a walking host returns to Ready, and a ready host replays its ready
        /// animation if its sequence differs or the medium changed. At 8 or more, Ready turns into
        /// Walking, and the walk sequence restarts on a ready stance or a medium change. The walk
        /// and run sequences are then swapped whenever running changes.
        /// </summary>
        private void Gait(Creature h, int host, float length, bool running, bool mediumChanged)
        {
            if (!(length >= 8.0f))
            {
                if (h.Action == CreatureAction.Walking)
                { h.Action = CreatureAction.Ready; h.ActionArg = CreatureAction.Ready; h.Gait = Physics.Gait.Walking; h.PhaseClock = 0; seams.Animations.PlayAnimation(host, seams.Animations.ReadyAnimation(host, 0), -1, -1, -1); }
                if (h.Action == CreatureAction.Ready && !(seams.Animations.ReadyAnimation(host, 0) == h.AnimSeq) | mediumChanged)
                    seams.Animations.PlayAnimation(host, seams.Animations.ReadyAnimation(host, 0), -1, -1, -1);
                return;
            }
            if (h.Action == CreatureAction.Ready)
            { h.Action = CreatureAction.Walking; h.ActionArg = CreatureAction.Walking; h.PhaseClock = 0; h.Gait = Physics.Gait.Walking; seams.Animations.PlayAnimation(host, seams.Animations.WalkSequence(host), -1, -1, -1); }
            if (h.Action == CreatureAction.Walking && (AnimationChoices.IsReadyStance(h.AnimSeq) | mediumChanged))
            { h.ActionArg = CreatureAction.Walking; h.Gait = Physics.Gait.Walking; seams.Animations.PlayAnimation(host, seams.Animations.WalkSequence(host), -1, -1, -1); }
            if (h.Gait == Physics.Gait.Walking)
            { if (running) { h.Gait = Physics.Gait.Running; seams.Animations.PlayAnimation(host, seams.Animations.RunSequence(host), -1, -1, -1); } }
            else if (h.Gait == Physics.Gait.Running && !running)
            { h.Gait = Physics.Gait.Walking; seams.Animations.PlayAnimation(host, seams.Animations.WalkSequence(host), -1, -1, -1); }
        }

        /// <summary>
        /// Member slots 0 to 5 take pitch and roll from the accumulated camera rotation, while
        /// other slots add the turn directly. A body with Turning set is held level, and its new
        /// yaw goes to SteerShip instead of its angles.
        /// </summary>
        private void Turn(int member, int host, Creature pm, Creature h, WorldObject hostBody, SteeringVectors v)
        {
            if (member < 6)
            {
                UpdateCameraRotation(member, v.Turn);
                Vec3 camera = state.CameraRotation[member];
                h.Angles = hostBody.Turning == null
                    ? h.Angles with { X = camera.X, Z = camera.Z }
                    : h.Angles with { X = 0f, Z = 0f };
            }
            else
            {
                h.Angles = hostBody.Turning == null
                    ? h.Angles with { X = v.Turn.X + h.Angles.X, Z = v.Turn.Z + h.Angles.Z }
                    : h.Angles with { X = 0f, Z = 0f };
            }
            // From here v.Turn carries only yaw.
            v.Turn = v.Turn with { Z = 0f, X = 0f };

            // Any step or yaw drops a locked target. Otherwise the lock stays only while the host
            // is not walking and FaceTarget returns a negative value; FaceTarget's 0 for a gone or
            // invalid target drops it too.
            if (AnyBits(v.Step) || v.Turn.Y != 0f) pm.LockedTarget = Unset;
            if (pm.LockedTarget != Unset
                && (h.Action == CreatureAction.Walking || FaceTarget(host, pm.LockedTarget) >= 0))
                pm.LockedTarget = Unset;

            if (hostBody.Turning != null)
            {
                seams.SteerShip(host, h.Angles.Y + v.Turn.Y);
                return;
            }
            h.Angles = VectorMath.Sum(h.Angles, v.Turn);
            CreatureMotion.UpdateMatrix(h);
        }

        /// <summary>
        /// Running needs frame.Run, a physics value of 0 and, when Spoke is 0, 3 or 11, a body that
        /// is not jumping. Running doubles the step and trait 24 multiplies it by 1.2 more, so a
        /// step of 10 becomes 24. The step is rotated by Orientation before being added.
        /// </summary>
        private bool Step(int member, Creature h, WorldObject hostBody, SteeringVectors v, PartyFrame frame, int physics)
        {
            bool running = false;
            if (frame.Run)
            {
                bool jumpMatters = frame.Spoke is 0 or 3 or 11;
                running = (!jumpMatters || (hostBody.State & PhysicsState.Jumping) == 0) && physics == 0;
                if (running) v.Step = VectorMath.Scale(v.Step, RunFactor);
            }
            if (HasTrait(member, 24)) v.Step = VectorMath.Scale(v.Step, FleetFactor);
            v.Step = VectorMath.Rotate(v.Step, h.Orientation);
            h.Position = VectorMath.Sum(h.Position, v.Step);
            // A downward step steeper than both horizontal parts sets MoveFlags.Straight.
            if (X87.Above(0.0, v.Step.Y))
            {
                double down = X87.Abs(v.Step.Y);
                if (X87.Below(X87.Abs(v.Step.X), down) && X87.Below(X87.Abs(v.Step.Z), down))
                    h.Flags |= MoveFlags.Straight;
            }
            return running;
        }

        /// <summary>
        /// A body at or below the ceiling is untouched. One that started no more than 512 above it
        /// snaps to one unit under it. One that started higher sinks at 1024 units per second but
        /// stops at the ceiling: e.g. with a ceiling of 1636, a body at 1700 from 3000 over a 0.05
        /// s frame ends at 1648.8.
        /// </summary>
        private void HoldUnderCeiling(Creature h, Vec3 old, PartyFrame frame)
        {
            Vec3 ceiling = seams.Ground.AdjustBase(h.Position, HoverCeiling);
            double ceilingY = ceiling.Y + (double)HoverCeiling;
            if (!X87.Above(h.Position.Y, ceilingY)) return;
            if (!X87.Above(old.Y, ceilingY + HoverSoftBand))
            {
                h.Position = h.Position with { Y = (float)(ceilingY + BelowCeiling) };
                return;
            }
            h.Position = h.Position with { Y = (float)(h.Position.Y - frame.Clock.Seconds * HoverPushSpeed) };
            if (X87.Below(h.Position.Y, ceilingY))
                h.Position = h.Position with { Y = (float)ceilingY };
        }

        /// <summary>
        /// Rider's top (Y plus Height) minus the host's WaterY, truncated to an int.
        /// </summary>
        private static int HeadDepth(Creature pm, Creature h)
        {
            return X87.Chop((double)pm.Position.Y + pm.Height - h.WaterY);
        }

        /// <summary>
        /// Hovering or being in water ends a fall at once, with a splash if the body was falling
        /// into water. A fall already under way goes to Land. A new fall needs no hover, a move
        /// that did not rise, a positive hostBody.FallTime and a body off the ground.
        /// </summary>
        private void Fall(int member, Creature h, WorldObject hostBody, int hover, float movedY, float groundY, int water, float waterY, int area)
        {
            if (hover != 0 || (h.Flags & MoveFlags.InWater) != 0)
            {
                if ((h.Flags & MoveFlags.InWater) != 0 && (h.AiFlags & FallingFlag) != 0)
                    seams.FallSound(SplashSound, 4, -1, h.Position);
                h.FallStart = 0;
                state.ScreamFlag = 0;
                h.AiFlags &= int.MaxValue;
            }
            if ((h.AiFlags & FallingFlag) != 0)
            {
                Land(member, h, hostBody, area);
                return;
            }
            state.ScreamFlag = 0;
            if (hover != 0 || !X87.AboveOrEqual(0.0, movedY) || !X87.Below(0.0, hostBody.FallTime)
                || (hostBody.State & PhysicsState.OnGround) != 0) return;

            // The height must exceed 512, or reach 512 above a water surface. E.g. Y 3000 over
            // ground at 500 gives 2500, a fall that arms the scream; over water the scream needs
            // more than 2048 above the surface, over land 2048 or more.
            int height = AtLeastZero(X87.Chop((double)h.Position.Y - groundY));
            if (height <= FallStartHeight)
            {
                h.FallStart = 0;
                return;
            }
            if (water != 0)
            {
                int aboveWater = AtLeastZero(X87.Chop((double)h.Position.Y - waterY));
                if (aboveWater < FallStartHeight)
                {
                    h.FallStart = 0;
                    return;
                }
                StartFall(h, aboveWater > FallScreamHeight);
                return;
            }
            StartFall(h, height >= FallScreamHeight);
        }

        private void StartFall(Creature h, bool scream)
        {
            h.FallStart = X87.Chop(h.Position.Y);
            h.AiFlags |= FallingFlag;
            if (scream) state.ScreamFlag = 1;
        }

        /// <summary>
        /// The 0x1040 test reads bit 0x40 of Flags and bit 0x10 of Flags2; either one resets the
        /// fall start to the current height, making the drop 0.
        /// </summary>
        private void Land(int member, Creature h, WorldObject hostBody, int area)
        {
            if ((((byte)h.Flags | ((byte)h.Flags2 << 8)) & 0x1040) != 0)
                h.FallStart = X87.Chop(h.Position.Y);
            // The drop is the fall start minus the current height, floored at 0. An armed scream
            // plays once, even in mid-air, when the drop reaches 1024; all else waits for the
            // ground. E.g. falling from 3000 to 600 gives 2400: a thud, then FallDamage with 2400.
            int drop = AtLeastZero(h.FallStart - X87.Chop(h.Position.Y));
            if (drop >= FallScreamLand && state.ScreamFlag != 0)
            {
                seams.FallSound(ScreamSound, 1, member, null);
                state.ScreamFlag = 0;
            }
            if ((hostBody.State & PhysicsState.OnGround) == 0) return;
            h.AiFlags &= int.MaxValue;
            state.ScreamFlag = 0;
            if (drop >= FallStartHeight)
            {
                // The thud is sound 686, or the next one when area is -1.
                seams.FallSound(ThudIndoors + (area == -1 ? 1 : 0), 4, -1, h.Position);
                if (drop >= FallHurtHeight) seams.FallDamage(member, drop, area);
            }
            h.FallStart = 0;
        }

        /// <summary>
        /// Adds the turn's pitch and roll to the member's stored camera rotation and clamps pitch
        /// to plus or minus 290. Only the side the turn's pitch moves toward is checked: e.g. 280
        /// plus 20 becomes 290.
        /// </summary>
        public void UpdateCameraRotation(int member, Vec3 turn)
        {
            Vec3 rotation = state.CameraRotation[member];
            rotation = rotation with { X = turn.X + rotation.X, Z = turn.Z + rotation.Z };
            if (X87.Below(0.0, turn.X))
            {
                if (X87.BitsAbove(rotation.X, PitchLimit)) rotation = rotation with { X = PitchLimit };
            }
            else if (X87.Below(rotation.X, -290.0))
            {
                rotation = rotation with { X = -PitchLimit };
            }
            state.CameraRotation[member] = rotation;
        }

        /// <summary>
        /// Builds a WaterSense over the seams on each call and returns its physics value together
        /// with whether the medium changed.
        /// </summary>
        public (int, bool) SensePhysics(Creature m, WorldObject body)
        {
            return new WaterSense(seams).Sense(m, body);
        }

        /// <summary>
        /// Outside any area (AreaAt gives -1), the terrain water test decides, giving 1 or 0.
        /// Inside an area, leaf contents -3 give 1 and -5 give 2, with the surface from BspWaterY.
        /// Anything else gives 0 and a surface of 0.
        /// </summary>
        public int WaterBelow(Vec3 point, out float surface)
        {
            surface = 0f;
            int area = seams.AreaAt(point);
            if (area == -1) return seams.IsUnderTerrainWater(point, out surface) ? 1 : 0;
            int contents = seams.LeafContents(area, point);
            if (contents == InSecondLiquid || contents == InWater)
            {
                surface = (float)seams.BspWaterY(point);
                return contents != InWater ? 2 : 1;
            }
            return 0;
        }

        /// <summary>
        /// Returns 0 for the member itself, an unset or missing target, a creature not in use, or
        /// one with AiFlags bit 2. Otherwise the heading between the collision bases, chopped to
        /// ints, goes to TurnTowards, and its result is returned.
        /// </summary>
        public int FaceTarget(int slot, int target)
        {
            if (target == slot || target == Unset || !world.CreatureObjects.TryGetValue(target, out WorldObject other))
                return 0;
            Creature c = other.Creature;
            if (c == null || c.InUse == 0 || (c.AiFlags & 2) != 0) return 0;
            Vec3 from = world.CreatureObjects[slot].CollisionBase;
            int heading = CreatureMotion.Heading(X87.Chop(from.X), X87.Chop(from.Z),
                X87.Chop(other.CollisionBase.X), X87.Chop(other.CollisionBase.Z));
            return seams.TurnTowards(slot, heading);
        }

        /// <summary>
        /// Gives false for slots outside 0 to 6 and for missing or not-alive creatures. Slot 6 also
        /// gives false, since only slots 0 to 5 are looked up in the party.
        /// </summary>
        public bool HasTrait(int slot, int trait)
        {
            bool outOfRange = slot < 0 || slot > 6;
            if (outOfRange || !world.CreatureObjects.TryGetValue(slot, out WorldObject found)) return false;
            Creature c = found.Creature;
            if (c == null || c.InUse == 0 || c.DeathState != DeathStates.Alive) return false;
            if (slot < 6)
            {
                PartyMember member = party[slot];
                if (member != null) return member.HasTrait((Trait)trait);
            }
            return false;
        }

        /// <summary>
        /// Clears the order in PartyMotion, then notifies the seams.
        /// </summary>
        public void ClearOrders(int member)
        {
            state.ClearOrder(member);
            seams.OrdersCleared(member);
        }

        private static int AtLeastZero(int v)
        {
            return v >= 0 ? v : 0;
        }

        private Creature CreatureOf(int slot)
        {
            return world.CreatureObjects[slot].Creature;
        }

        /// <summary>
        /// Gives 1 for Hover, 2 for HeadUnder and 3 for both, so checks for 1 exclude bodies that
        /// also have HeadUnder.
        /// </summary>
        private static int HoverMode(MoveFlags f)
        {
            return ((f & MoveFlags.Hover) != 0 ? 1 : 0) | ((f & MoveFlags.HeadUnder) != 0 ? 2 : 0);
        }

        /// <summary>
        /// An exact comparison, so any nonzero component, however small, counts as input.
        /// </summary>
        private static bool AnyBits(Vec3 v)
        {
            return v.X != 0f || v.Y != 0f || v.Z != 0f;
        }
    }
}
