/*
 * Works out the camera each frame from a creature object. Update takes angles from the creature,
 * or from the party's per-slot rotation, then picks a standing or riding eye point, clipped along
 * a segment when indoors. With its own camera, the seams set the view; otherwise the height eases
 * up steps, the object's Visible is set to 0, and bob and lean are applied. UpdateMatrix rebuilds
 * Orientation and View from Angles at the end of Update, TakeRoll and Place. LastBase and
 * CatchSpeed carry over between calls, so each Caught builds on the previous frame.
 */
using System;
using QUAVIRA.Core.Collision;
using QUAVIRA.Core.PartyMovement;
using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.Physics;
using QUAVIRA.Core.World;

namespace QUAVIRA.Core.Camera
{
    /// <summary>
    /// Places the camera at the character's view and turns it.
    /// </summary>
    public sealed class ViewCamera
    {
        ObjectWorld world;
        PartyMotion party;
        TrigTables trig;
        WorldClip clip;
        IClipLevel clipLevel;
        IViewSeams seams;


        public ViewCamera(ObjectWorld world, PartyMotion party, TrigTables trig, WorldClip clip, IClipLevel level, IViewSeams seams)
        {
            this.world = world;
            this.party = party;
            this.trig = trig;
            this.clip = clip;
            clipLevel = level;
            this.seams = seams;
        }


        // Height the camera was last placed at.
        public float LastBase { get; set; }

        // Speed at which the camera is catching up with a step.
        public float CatchSpeed { get; set; }


        /// <summary>
        /// Copies only the step-easing state, so a new instance resumes easing where the other left
        /// off.
        /// </summary>
        public void CarryFrom(ViewCamera other)
        {
            LastBase = other.LastBase;
            CatchSpeed = other.CatchSpeed;
        }


        // Sets the roll and turns the camera.
        public void TakeRoll(CameraState camera, float roll)
        {
            camera.Angles = new Vec3(camera.Angles.X, camera.Angles.Y, roll);
            UpdateMatrix(camera);
        }


        // Works out where the camera is and looks there.
        public void Update(WorldObject manObject, int slot, CameraState camera, BodyInertia body, ViewFrame frame)
        {
            Creature man = manObject.Creature;

            camera.Angles = AnglesOf(man, slot);

            Creature mount = RiddenCreature(man);
            Vec3 place = mount == null ? StandingPlace(man) : RidingPlace(man, mount);

            if (frame.ViewOwnCamera)
            {
                camera.Position = place;
                if (frame.SmartCamera) seams.SmartView(camera, man); else seams.RemoteView(camera, man);
            }
            else
            {
                // Eases up steps rather than snapping up.
                place = new Vec3(place.X, Caught(place.Y, manObject, mount != null, camera, frame), place.Z);

                // Stored after easing, so the next frame measures its step from the eased height.
                // The own-camera branch leaves it untouched.
                LastBase = place.Y;

                camera.Position = place;
                manObject.Visible = 0;

                // Only footwork leans over.
                if (!CreatureMotion.MountedOnBoat(man, world)) BobAndLean(camera, body);
            }

            // Points where it is looking
            UpdateMatrix(camera);
        }


        /// <summary>
        /// Slots 6 and up take the creature's angles whole. Lower slots take pitch and roll from
        /// the party's rotation for that slot, and yaw from the creature.
        /// </summary>
        Vec3 AnglesOf(Creature man, int slot)
        {
            if (slot >= 6)
            {
                return man.Angles;
            }

            Vec3 lean = party.CameraRotation[slot];
            return new Vec3(lean.X, X87.LoadStore(man.Angles.Y), lean.Z);
        }


        Creature RiddenCreature(Creature man)
        {
            // -1 means not riding. A missing object, a missing type, a type without the rideable
            // flag, or a dead mount also count as not riding.
            if (man.Riding == -1) return null;
            if (!world.CreatureObjects.TryGetValue((int)man.Riding, out WorldObject mount)) return null;

            Creature creature = mount.Creature;
            if (creature == null || creature.Type is null) return null;

            if ((creature.Type.KindFlags & RideableKind) == 0) return null;
            if (creature.DeathState == DeathStates.Dead) return null;

            return creature;
        }


        // On foot the camera sits at eye height above the feet.
        Vec3 StandingPlace(Creature man)
        {
            Vec3 feet = man.Position;
            feet.Y = X87.LoadStore(man.Position.Y);
            Vec3 knees = feet;
            // The eye sits 1536 units above the feet.
            knees.Y = (float)(feet.Y + EyeHeight);
            Vec3 head = knees;

            // Outdoors there is nothing to clip against.
            if (clipLevel.AreaAt(head) == Outdoors) return head;

            // Indoors it is clipped along the line up from the feet.
            return ClipSegment(feet, head);
        }


        // Riding: up from the mount to eye height, then across to the rider.
        Vec3 RidingPlace(Creature man, Creature mount)
        {
            Vec3 overMount = mount.Position;
            overMount.Z = X87.LoadStore(mount.Position.Z);
            Vec3 mountHead = overMount;

            // Both the point over the mount and the rider's head share this height, which is the
            // rider's own Y plus 768.
            float height = (float)(RiderEyeHeight + man.Position.Y);
            mountHead = new Vec3(mountHead.X, height, mountHead.Z);

            Vec3 level = man.Position;
            level.Y = height;
            Vec3 manHead = level;

            // Indoors, it clips first up from the mount, then across to the rider from wherever
            // that first clip stopped.
            if (clipLevel.AreaAt(mountHead) == Outdoors) return manHead;

            Vec3 backedOff = ClipSegment(overMount, mountHead);
            return ClipSegment(backedOff, manHead);
        }


        Vec3 ClipSegment(Vec3 from, Vec3 to)
        {
            // Only the end point of the clip result is used.
            return clip.Clip(from, to, false, 0f, default, false).End;
        }


        // Eases up a step on the ground rather than snapping straight up. A step too high is snapped to.
        float Caught(float height, WorldObject manObject, bool riding, CameraState camera, ViewFrame frame)
        {
            byte state = (byte)manObject.State;
            // Easing applies only when the ground bit is set, the air bit is clear and the
            // creature is not riding. Otherwise the height passes through unchanged.
            if ((state & OnGround) == 0 || (state & InTheAir) != 0 || riding)
            {
                return height;
            }

            // A drop, a level step or a rise over 1400 snaps at once and resets the speed. For
            // example, LastBase 0 and height 1500 gives a step of 1500, which snaps.
            float step = (float)(height - LastBase);
            if (X87.AboveOrEqual(0d, step) || X87.Above(step, MostStepCaughtUp))
            {
                CatchSpeed = 0f;
                return height;
            }

            // Scaled by the absolute value of M11 from the orientation built on the previous call.
            // Walking with M11 = 1 gives a speed of 1 and a top speed of 1900. From rest over 0.05
            // s, the gain is 400, so the camera rises 20 units.
            double speed = (frame.Run ? RunCatch : WalkCatch) * X87.Abs(camera.Orientation.M11);

            float top = (float)((float)speed * MostCatchSpeed);
            double gained = speed * CatchAcceleration * frame.Seconds + CatchSpeed;
            CatchSpeed = X87.Above(gained, top) ? top : (float)gained;

            double reached = CatchSpeed * (double)frame.Seconds + LastBase;
            // Once it reaches the target height, it lands exactly there and the speed is cleared.
            if (X87.AboveOrEqual(reached, height)) { CatchSpeed = 0f; return height; }
            return (float)reached;
        }


        // Bobs the camera with the step and leans it with the body.
        void BobAndLean(CameraState camera, BodyInertia body)
        {
            // The pitch is chopped and masked to 0..1023 for the trig table. The bob is
            // BobHeight[body.Bob] × 6 × the cosine of that pitch.
            int degrees = X87.Chop(camera.Angles.X) & TurnMask;
            double bob = BodyInertia.BobHeight[body.Bob] * (double)BobScale * trig.Cosine(degrees);
            camera.Position = new Vec3(camera.Position.X, (float)(bob + camera.Position.Y), camera.Position.Z);

            // The roll loses the left lean and gains the right lean, each scaled by 0.75.
            float left = (float)(camera.Angles.Z - BodyInertia.Lean[body.Left] * LeanRate);
            camera.Angles = new Vec3(camera.Angles.X, camera.Angles.Y, (float)(BodyInertia.Lean[body.Right] * LeanRate + left));
        }


        public void Place(CameraState camera, Vec3 at, Vec3 angles)
        {
            camera.Position = at;
            camera.Angles = angles;
            UpdateMatrix(camera);
        }


        void UpdateMatrix(CameraState camera)
        {
            // Turns by yaw, then roll, then pitch. View is the transpose of Orientation.
            Mat3 m = trig.TurnZ(trig.TurnY(Mat3.Identity, X87.Chop(camera.Angles.Y)), X87.Chop(camera.Angles.Z));
            camera.Orientation = trig.TurnX(m, X87.Chop(camera.Angles.X));
            camera.View = camera.Orientation.Transposed();
        }


        const float EyeHeight = 1536f;
        const float RiderEyeHeight = 768f;
        const float MostStepCaughtUp = 1400f;
        const float CatchAcceleration = 8000f;
        const float MostCatchSpeed = 1900f;
        const float BobScale = 6f;
        const double LeanRate = 0.75;
        const float RunCatch = 2f;
        const float WalkCatch = 1f;
        const int TurnMask = 1023;
        const byte RideableKind = 0x2;
        const byte OnGround = 0x1;
        const byte InTheAir = 0x80;
        const int Outdoors = -1;
    }
}
