/*
 * Runs the particle emitters. Create fills a free slot from the type catalog, Find and Update
 * steer a live emitter by its identifier, and Process advances a shared 16 frame per second clock
 * and hands every used slot to Handle. Handle adds the tick to the slot's accumulator, moves
 * existing particles through their stages (flying with an optional bounce or clip, or turning on a
 * cone or ring), spawns new particles from the pool for each whole interval gathered, and spends
 * life. A slot with no life and no particles is released and its particles are given back. Each
 * emitter's particles form a linked list inside the shared pool, headed by First, and child
 * emitters can be created in the middle of a pass.
 */
using System.Linq;
using QUAVIRA.Core.Collision;
using QUAVIRA.Core.World;

namespace QUAVIRA.Core.Particles
{
    /// <summary>The sixty-four emitter slots, the two thousand forty-eight particle pool, the
    /// shared frame clock and the prop emitters.</summary>
    public sealed class EmitterSystem
    {
        public const int Slots = 64;
        public const int PoolSize = 2048;
        /// <summary>
        /// Create accepts type numbers 0 to 30 and returns zero for any other.
        /// </summary>
        private const int TypeCount = 31;
        /// <summary>
        /// Stages run 0, 1 and 2; a particle whose stage goes above 2 is finished and goes back to
        /// the pool.
        /// </summary>
        private const int LastStage = 2;
        /// <summary>
        /// Bit of the seam hit result that says the line met a surface; Fly and Bounce test only
        /// this bit.
        /// </summary>
        private const int Struck = 4;
        /// <summary>
        /// NextId wraps back to one on reaching this value, so zero stays free to mean no emitter.
        /// </summary>
        private const int IdWrap = 0x0FFFFFFF;
        /// <summary>
        /// Create draws the starting phase in thousandths: an interval of 0.5 gives a draw over 500
        /// steps, and a draw of 237 is scaled back by PhaseStep to 0.237 seconds.
        /// </summary>
        private const float PhaseSteps = 1000f;
        private const float PhaseStep = 0.001f;
        /// <summary>
        /// Bounce moves the particle off the surface by twice the depth it went past it.
        /// </summary>
        private const float Rebound = 2f;
        /// <summary>
        /// Speed factor applied after each bounce.
        /// </summary>
        private const double BounceSpeed = 0.8;
        /// <summary>
        /// Spawn sets a new particle's stage time to minus its back-dated age.
        /// </summary>
        private const float Behind = -1f;
        /// <summary>
        /// Range of the random starting angle on a cone or ring.
        /// </summary>
        private const int AngleRange = 1023;
        /// <summary>
        /// A tilt draw over this range times TiltStep is a fraction below one; on a cone it is
        /// multiplied by QuarterTurn to give the angle for the cosine.
        /// </summary>
        private const int TiltRange = 32768;
        /// <summary>
        /// Turn masks the whole part of the angle into 0 to 1023 and keeps the fraction apart.
        /// </summary>
        private const int TurnMask = 1023;
        private const float TiltStep = 1f / 32768;
        private const float QuarterTurn = 1.57f;
        /// <summary>
        /// RandomAxes subtracts each draw over this range from AxisMiddle to center it on zero.
        /// </summary>
        private const int AxisRange = 1024;
        private const int AxisMiddle = 512;
        /// <summary>
        /// Aimed directions lean by the drawn spread in hundredths.
        /// </summary>
        private const float ConeStep = 0.01f;
        /// <summary>
        /// SecondsPerFrame is the inverse of this rate: 1 / 16 = 0.0625.
        /// </summary>
        private const float FramesPerSecond = 16f;
        private const float SecondsPerFrame = 0.0625f;
        /// <summary>Update: move to the given place.</summary>
        private const int MoveTo = 0x0001;
        /// <summary>Update: turn to the given direction.</summary>
        private const int TurnTo = 0x0002;
        /// <summary>Update: end the life at once.</summary>
        private const int Stop = 0x0004;
        /// <summary>Update: hold the spawning back.</summary>
        private const int Hold = 0x0010;
        /// <summary>Update: release the held spawning.</summary>
        private const int Release = 0x0020;
        /// <summary>
        /// Every draw in Create, Start and the direction helpers comes from this one generator, so
        /// the sequence of draws follows the order of calls.
        /// </summary>
        private readonly GameRandom random;
        /// <summary>
        /// Supplies texture frame counts and the level and water line tests.
        /// </summary>
        private readonly IParticleSeams seams;

        /// <summary>
        /// Slots start as fresh unused emitters, and NextId starts at one because Find treats zero
        /// as no emitter.
        /// </summary>
        public EmitterSystem(GameRandom random, IParticleSeams seams)
        {
            this.random = random;
            this.seams = seams;
            Emitters = Enumerable.Range(0, Slots)
                                 .Select(_ => new Emitter())
                                 .ToArray();
            Pool = new ParticlePool(PoolSize);
            NextId = 1;
            Props = new PropEmitters();
        }

        /// <summary>The sixty-four emitter slots.</summary>
        public Emitter[] Emitters { get; }

        /// <summary>The two thousand forty-eight particle pool; Reset rebuilds it.</summary>
        public ParticlePool Pool { get; private set; }

        /// <summary>The identifier the next emitter takes.</summary>
        public int NextId { get; set; }

        /// <summary>The remainder under one frame of the shared 16 frame per second frame clock.</summary>
        public float FrameSeconds { get; set; }

        /// <summary>The whole frames the last Process advanced.</summary>
        public int Frames { get; set; }

        /// <summary>The prop emitters.</summary>
        public PropEmitters Props { get; }

        /// <summary>Rebuilds the pool, nulls every emitter and sets the identifier counter back
        /// to one.</summary>
        public void Reset()
        {
            // A new pool drops every particle at once, so the slots can be replaced without
            // returning their lists one by one.
            Pool = new ParticlePool(PoolSize);
            for (int i = 0; i < Slots; i++)
            {
                Emitters[i] = new Emitter();
            }

            NextId = 1;
        }

        /// <summary>Activates an emitter: the type is taken from the catalog, the direction made
        /// unit length, the scatter and speed and size scaled and truncated, and the spawn
        /// phase taken at random across the type's interval. Zero when the type is unknown or
        /// no slot is free.</summary>
        public int Create(int type,
                          Vec3 at,
                          Vec3 direction,
                          int texture0,
                          int texture1,
                          int texture2,
                          float scale,
                          EmitterFlags flags)
        {
            if (type < 0 || type >= TypeCount)
            {
                return 0;
            }

            Emitter slot = NewEmitter();
            if (slot == null)
            {
                return 0;
            }

            // Flags start as the type's own; the caller's flags and Used are added only at the
            // end, so a Steered flag from the caller does not select the given direction.
            EmitterType t = EmitterType.All[type];
            slot.Type = t.Number;
            slot.Flags = t.Flags;
            slot.MaxParticles = t.MaxParticles;
            slot.Direction = (slot.Flags & EmitterFlags.Steered) != 0
                ? direction
                : t.Direction;
            slot.Direction = VectorMath.Normalized(slot.Direction);
            slot.Spread = t.Spread;
            // Scaled values are truncated to whole numbers: Speed 90 at scale 1.5 gives 135, and
            // Size 5 at scale 0.5 gives 2. Gravity alone stays fractional.
            slot.Scatter = X87.Chop((double)t.Scatter * scale);
            slot.Life = t.Life;
            slot.Gravity = (float)((double)t.Gravity * scale);
            slot.Interval = t.Interval;
            t.StageTimes.CopyTo(slot.StageTimes, 0);
            slot.Speed = X87.Chop((double)t.Speed * scale);
            slot.SpeedSpread = X87.Chop((double)t.SpeedSpread * scale);
            slot.Size = X87.Chop((double)t.Size * scale);
            slot.SizeSpread = X87.Chop((double)t.SizeSpread * scale);
            slot.Child = t.Child;
            slot.TextureCount = TakeTextures(slot, t, new[] { texture0, texture1, texture2 });
            slot.Count = 0;
            // -1 marks an empty list; particles are linked through Next and Previous inside the
            // pool.
            slot.First = -1;
            // Because the accumulator starts part-way into the interval, the first spawn comes
            // sooner than one full interval by the drawn phase.
            slot.Accumulator = (float)(random.Next(X87.Chop(slot.Interval * (double)PhaseSteps)) * (double)PhaseStep);
            slot.Position = at;
            slot.Flags |= EmitterFlags.Used | flags;
            slot.Id = NextId;
            NextId++;
            if (NextId >= IdWrap)
            {
                NextId = 1;
            }

            return slot.Id;
        }

        /// <summary>An asked texture other than -1 replaces the type's own; the texture count
        /// runs the textures in sequence and stops at the first -1.</summary>
        internal static int TakeTextures(Emitter e, EmitterType t, int[] asked)
        {
            // Example: type textures {3, -1, 5} with asked {-1, 7, -1} give 3, 7, 5 and a count of
            // 3; with asked {-1, -1, 9} they give 3, then -1 stops the loop at a count of 1.
            int count = 0;
            for (int i = 0; i < 3; i++)
            {
                e.Textures[i] = asked[i] != -1 ? asked[i] : t.Textures[i];
                if (e.Textures[i] == -1)
                {
                    // Entries after the first -1 are not written.
                    break;
                }

                count++;
            }

            return count;
        }

        /// <summary>
        /// Scans the slots in order and takes the first without Used, replacing it with a fresh
        /// Emitter so no field from the previous occupant survives; null when all 64 are used.
        /// </summary>
        private Emitter NewEmitter()
        {
            for (int i = 0; i < Slots; i++)
            {
                if ((Emitters[i].Flags & EmitterFlags.Used) == 0)
                {
                    Emitters[i] = new Emitter { Flags = EmitterFlags.Used };
                    return Emitters[i];
                }
            }

            return null;
        }

        /// <summary>The slot the identifier names, null for the identifier zero that means no
        /// emitter or one that has gone.</summary>
        public Emitter Find(int id)
        {
            if (id == 0)
            {
                return null;
            }

            // Only used slots match, so the identifier of a released emitter finds nothing.
            return Emitters.FirstOrDefault(e => (e.Flags & EmitterFlags.Used) != 0 && e.Id == id);
        }

        /// <summary>The stop ends the life at once. The move sets the place of an emitter that
        /// is not fixed, dragging the particles along where the emitter carries them. The turn
        /// makes the direction unit length. The hold and release hold the spawning back.</summary>
        public void Update(int id, int what, Vec3 place, Vec3 direction)
        {
            Emitter e = Find(id);
            if (e == null)
            {
                return;
            }

            // Stop overrides every other bit and returns before move, turn, hold or release. Zero
            // life halts spawning, and Handle releases the slot once its particles are gone unless
            // it is Lasting.
            if ((what & Stop) != 0)
            {
                e.Life = 0f;
                return;
            }

            if ((what & MoveTo) != 0 && (e.Flags & EmitterFlags.Fixed) == 0)
            {
                // The carry measures from the old position, so it has to run before Position is
                // overwritten.
                if ((e.Flags & EmitterFlags.CarriesParticles) != 0)
                {
                    CarryParticles(e, VectorMath.Delta(e.Position, place));
                }

                e.Position = place;
            }

            if ((what & TurnTo) != 0)
            {
                e.Direction = VectorMath.Normalized(
                    new Vec3(X87.LoadStore(direction.X), direction.Y, direction.Z));
            }

            // When both Hold and Release are given, Release is applied last and wins.
            if ((what & Hold) != 0)
            {
                e.Flags |= EmitterFlags.Held;
            }

            if ((what & Release) != 0)
            {
                e.Flags &= ~EmitterFlags.Held;
            }
        }

        private void CarryParticles(Emitter e, Vec3 step)
        {
            // Walks only this emitter's list, from First along Next.
            for (int index = e.First; index != -1; index = Pool.Items[index].Next)
            {
                Pool.Items[index].Position = VectorMath.Sum(step, Pool.Items[index].Position);
            }
        }

        /// <summary>Advances the frame clock, keeping the remainder under one frame, then
        /// handles every used emitter and animates the prop emitters.</summary>
        public void Process(float seconds)
        {
            // The sum is stored first and whole frames are then cut off: 0.1 seconds with 0.05
            // left over gives 0.15, which is 2.4 frames, so Frames is 2 and 0.025 is kept.
            double total = (double)seconds + FrameSeconds;
            FrameSeconds = (float)total;
            Frames = X87.Chop(X87.Floor(total * FramesPerSecond));
            if (Frames != 0)
            {
                FrameSeconds -= (float)(Frames * SecondsPerFrame);
            }

            // Every emitter gets the full seconds, but only the whole Frames for picture
            // animation. A child created during the pass in a later slot is handled in this same
            // pass, because the loop reads each array element as it reaches it.
            foreach (Emitter emitter in Emitters)
            {
                if ((emitter.Flags & EmitterFlags.Used) != 0)
                {
                    Handle(emitter, Frames, Pool, seconds);
                }
            }

            Props.Animate(this, seconds);
        }

        /// <summary>The accumulation and the spawning run while the emitter has life or
        /// particles; a dying emitter ends once it is empty and has no life left. A used
        /// emitter returns true; otherwise its particles go back to the pool.</summary>
        public bool Handle(Emitter e, int frames, ParticlePool pool, float seconds)
        {
            // A slot with no flags at all goes straight to release.
            if (e.Flags != 0)
            {
                e.Accumulator = (float)(seconds + e.Accumulator);
                // Particles keep moving after life runs out, until Count reaches zero.
                if (X87.Below(0.0, e.Life) || e.Count != 0)
                {
                    MoveParticles(e, frames, pool, seconds);
                    // Life is spent only when Spawn returns true; a false return leaves it
                    // unchanged for this call.
                    if (Spawn(e, pool, seconds))
                    {
                        SpendLife(e, seconds);
                    }
                }
                else if ((e.Flags & EmitterFlags.Lasting) == 0)
                {
                    e.Flags &= ~EmitterFlags.Used;
                }
            }

            if ((e.Flags & EmitterFlags.Used) != 0)
            {
                return true;
            }

            // Give takes the head by reference and its result is used as the next index, so First
            // is refreshed on each round.
            int index = e.First;
            while (index != -1)
            {
                int head = e.First;
                index = pool.Give(index, ref head);
                e.First = head;
            }

            // Clearing the flags lets NewEmitter reuse the slot.
            e.Flags = EmitterFlags.None;
            e.Count = 0;
            return false;
        }

        /// <summary>The tick by which an emitter runs its lifetime down; a lasting or an endless
        /// emitter never spends it.</summary>
        private static void SpendLife(Emitter e, float seconds)
        {
            if ((e.Flags & (EmitterFlags.Lasting | EmitterFlags.Endless)) == 0)
            {
                e.Life = (float)(e.Life - seconds);
            }
        }

        private void MoveParticles(Emitter e, int frames, ParticlePool pool, float seconds)
        {
            int index = e.First;
            while (index != -1)
            {
                Particle p = pool.Items[index];
                // Stage time counts down; once it is no longer above zero the stage advances and
                // NextStages refreshes it.
                p.StageTime = (float)(p.StageTime - seconds);
                if (!X87.Below(0.0, p.StageTime))
                {
                    p.Stage++;
                    ParticleSteps.NextStages(e, p);
                    // Past stage 2 the particle is finished. A child can start at its place unless
                    // the emitter is Lasting, has no child type, or StopsAtLevel, whose children
                    // Fly starts on a hit instead.
                    if (p.Stage > LastStage)
                    {
                        if ((e.Flags & (EmitterFlags.StopsAtLevel | EmitterFlags.Lasting)) == 0 &&
                            e.Child != -1)
                        {
                            Create(e.Child, p.Position, default, -1, -1, -1, 1f, EmitterFlags.None);
                        }

                        int head = e.First;
                        // Give's result is the next index, so continue skips the index = p.Next
                        // step at the end of the loop.
                        index = pool.Give(index, ref head);
                        e.First = head;
                        e.Count--;
                        continue;
                    }
                }

                ParticleSteps.SetOpacity(e, p);
                p.Age = (float)(seconds + p.Age);
                if ((e.Flags & (EmitterFlags.Cone | EmitterFlags.Ring)) != 0)
                {
                    Turn(e, p, seconds);
                }
                else
                {
                    Fly(e, p, seconds);
                }

                if ((e.Flags & EmitterFlags.StillPictures) == 0)
                {
                    // Frames from the shared clock advance the picture, e.g. frame 4 plus 2 with 5
                    // pictures wraps to 1. A count of zero leaves the frame unwrapped and avoids a
                    // modulus by zero.
                    p.Frame += frames;
                    int textureFrames = seams.FrameCount(e.Textures[p.Texture]);
                    p.Frame = textureFrames == 0 ? p.Frame : p.Frame % textureFrames;
                }

                index = p.Next;
            }
        }

        private void Fly(Emitter e, Particle p, float seconds)
        {
            Vec3 from = p.Position;
            // Moves speed times seconds along the direction, then lowers Y by the fall from
            // ParticleSteps.Fall.
            float step = (float)(p.Speed * seconds);
            Vec3 advance = VectorMath.Scale(p.Direction, step);
            Vec3 moved = VectorMath.Sum(p.Position, advance);
            p.Position = new Vec3(moved.X, (float)(moved.Y - ParticleSteps.Fall(e, p, seconds)), moved.Z);
            if ((e.Flags & EmitterFlags.Bounces) != 0)
            {
                Bounce(e, p, from);
            }
            else if ((e.Flags & EmitterFlags.StopsAtLevel) != 0)
            {
                Vec3 to = p.Position;
                // The particle ends wherever the line test leaves to, and floor receives the
                // surface normal.
                int hit = Line(e, from, ref to, out Vec3 floor);
                p.Position = to;
                if ((hit & Struck) != 0)
                {
                    // Stage 2 with no time left means the next pass advances the stage at once,
                    // ending the particle as soon as the stage goes past 2.
                    p.Stage = LastStage;
                    p.StageTime = 0f;
                    if ((e.Flags & EmitterFlags.Lasting) == 0 && e.Child != -1)
                    {
                        // If no slot is free, Create returns zero and Update finds nothing, so the
                        // turn is skipped. Only TurnTo is passed, so floor becomes the child's
                        // direction and the place argument is ignored.
                        int child = Create(e.Child, p.Position, default, -1, -1, -1, 1f, EmitterFlags.None);
                        Update(child, TurnTo, floor, floor);
                    }
                }
            }
        }

        private void Bounce(Emitter e, Particle p, Vec3 from)
        {
            // The rebound mirrored about the surface, the speed kept at four fifths, the age
            // rewound, then re-clipped from the turning point.
            Vec3 through = p.Position;
            Vec3 short_end = p.Position;
            int hit = Line(e, from, ref short_end, out Vec3 floor);
            p.Position = short_end;
            if ((hit & Struck) == 0)
            {
                return;
            }

            // Example: normal (0, 1, 0), contact at Y 0 and unclipped end at Y -3 give a bounce of
            // -(-3 - 0) * 2 = 6, so the particle moves to Y 6 and its new direction points from
            // the contact point along the normal.
            double bounce = -(VectorMath.Dot(through, floor) - VectorMath.Dot(p.Position, floor)) * Rebound;
            Vec3 back = VectorMath.Scale(floor, (float)bounce);
            Vec3 reflected = p.Position;
            p.Position = VectorMath.Sum(p.Position, back);
            p.Direction = VectorMath.Normalized(VectorMath.Delta(reflected, p.Position));
            p.Speed = (float)(p.Speed * BounceSpeed);
            p.Age = 0f;

            short_end = p.Position;
            // The rebound is clipped from the contact point, and its hit result is ignored, so a
            // second strike only shortens the move.
            Line(e, reflected, ref short_end, out _);
            p.Position = short_end;
        }

        private int Line(Emitter e, Vec3 from, ref Vec3 to, out Vec3 normal)
        {
            // StopsAtWater selects the water test instead of the level test.
            return (e.Flags & EmitterFlags.StopsAtWater) != 0
                ? seams.WaterHit(from, ref to, out normal)
                : seams.LevelHit(from, ref to, out normal);
        }

        private void Turn(Emitter e, Particle p, float seconds)
        {
            // Example: an angle of 1030.25 wraps to 6.25, because the whole part 1030 masked by
            // 1023 gives 6 and the fraction is added back. Here the fall grows the radius rather
            // than lowering Y.
            double angle = (double)p.Speed * seconds + p.Angle;
            p.Radius = (float)(ParticleSteps.Fall(e, p, seconds) + p.Radius);
            int whole = X87.Chop(X87.Floor(angle));
            float fraction = (float)((float)angle - whole);
            p.Angle = (whole & TurnMask) + fraction;
            ParticleSteps.SetTurningPlace(e, p);
        }

        private bool Spawn(Emitter e, ParticlePool pool, float seconds)
        {
            // Nothing spawns without life or before a whole interval has gathered, but the true
            // result still lets SpendLife run.
            if (X87.AboveOrEqual(0.0, e.Life) || X87.Below(e.Accumulator, e.Interval))
            {
                return true;
            }

            // Example: an accumulator of 0.35 and an interval of 0.1 give three spawns aged 0, 0.1
            // and 0.2, and leave 0.05.
            int spawned = X87.Chop(X87.Floor((double)e.Accumulator / e.Interval));
            if (spawned == 0)
            {
                return false;
            }

            // Held emitters drain their whole intervals without spawning, so a later release does
            // not spawn the backlog in one burst.
            if ((e.Flags & EmitterFlags.Held) != 0)
            {
                for (int i = 0; i < spawned; i++)
                {
                    e.Accumulator -= e.Interval;
                }

                return true;
            }

            for (int item = 0; item < spawned; item++)
            {
                // At the particle limit, or with an empty pool, the interval is not subtracted, so
                // it stays in the accumulator for a later call.
                if (e.MaxParticles <= e.Count)
                {
                    continue;
                }

                int index = pool.Take();
                if (index == -1)
                {
                    continue;
                }

                e.Accumulator -= e.Interval;
                Particle p = pool.Items[index];
                p.Previous = -1;
                // The new particle becomes the head of the list.
                p.Next = e.First;
                if (e.First != -1)
                {
                    pool.Items[e.First].Previous = index;
                }

                // Later items in a batch are back-dated by whole intervals and their stage time
                // starts at minus that age, so NextStages may already carry them past stage 2, and
                // then they go straight back to the pool.
                double age = (double)item * e.Interval;
                e.First = index;
                e.Count++;
                p.Age = (float)age;
                p.Stage = 0;
                p.StageTime = (float)(age * Behind);
                ParticleSteps.NextStages(e, p);
                if (p.Stage > LastStage)
                {
                    int head = e.First;
                    pool.Give(index, ref head);
                    e.First = head;
                    e.Count--;
                }
                else
                {
                    Start(e, p, seconds);
                }
            }

            return true;
        }

        private void Start(Emitter e, Particle p, float seconds)
        {
            ParticleSteps.SetOpacity(e, p);
            if ((e.Flags & EmitterFlags.Steered) == 0)
            {
                // Example: Speed 100 and SpeedSpread 20 draw over 40; a draw of 5 gives 20 - 5 +
                // 100 = 115.
                int range = e.SpeedSpread * 2;
                int centered = random.Next(range);
                p.Speed = e.SpeedSpread - centered + e.Speed;
            }
            else
            {
                // Steered particles keep the base speed and take the spread as Swing; negating the
                // emitter's spread makes the next particle swing the other way.
                p.Speed = e.Speed;
                p.Swing = e.SpeedSpread;
                e.SpeedSpread = -e.SpeedSpread;
            }

            int size_range = e.SizeSpread * 2;
            int size_center = random.Next(size_range);
            p.Size = e.SizeSpread - size_center + e.Size;
            if ((e.Flags & (EmitterFlags.Cone | EmitterFlags.Ring)) == 0)
            {
                p.Direction = NewDirection(e);
                // The particle is moved ahead of the emitter by its back-dated age and lowered by
                // the fall, as if it had spawned on time.
                Vec3 step = VectorMath.Scale(p.Direction, (float)(p.Speed * p.Age));
                Vec3 moved = VectorMath.Sum(e.Position, step);
                p.Position = new Vec3(moved.X, (float)(moved.Y - ParticleSteps.Fall(e, p, seconds)), moved.Z);
                // Scatter applies only to unsteered emitters.
                if ((e.Flags & EmitterFlags.Steered) == 0 && e.Scatter != 0)
                {
                    p.Position = Scattered(e, p.Position);
                }
            }
            else
            {
                StartTurning(e, p, seconds);
            }

            p.Texture = random.Next(e.TextureCount);
            p.Frame = random.Next(seams.FrameCount(e.Textures[p.Texture]));
        }

        private void StartTurning(Emitter e, Particle p, float seconds)
        {
            p.Angle = random.Next(AngleRange);
            int tilt_range = e.Spread * 2;
            int tilt_center = random.Next(tilt_range);
            // The radius is the spread drawn about its center plus the emitter's Direction.X.
            float radius = (float)((double)(e.Spread - tilt_center) + e.Direction.X);
            int tilt = random.Next(TiltRange);
            if ((e.Flags & EmitterFlags.Cone) != 0)
            {
                // Example: a tilt of 16384 gives 0.5 * 1.57 = 0.785 and a cosine of about 0.707; a
                // radius of 100 then gets an offset of about 29.3 with either sign, and shrinks to
                // about 70.7, never below 1.
                float cone = (float)X87.Cos(tilt * (double)TiltStep * QuarterTurn);
                double offset = (1d - cone) * radius;
                p.Offset = (float)(random.Next(2) != 0 ? offset : -offset);
                radius = (float)(radius * cone);
                if (X87.BitsBelow(radius, 1f))
                {
                    radius = 1f;
                }
            }
            else if ((e.Flags & EmitterFlags.Ring) != 0)
            {
                // On a ring the offset is the tilt fraction below one, with a random sign unless
                // the emitter is OneWay.
                p.Offset = (float)(tilt * TiltStep);
                if ((e.Flags & EmitterFlags.OneWay) == 0 && random.Next(2) != 0)
                {
                    p.Offset = -p.Offset;
                }
            }
            else
            {
                ParticleSteps.SetTurningPlace(e, p);
                return;
            }

            // The fall grows the radius before the place is set.
            p.Radius = (float)(ParticleSteps.Fall(e, p, seconds) + radius);
            ParticleSteps.SetTurningPlace(e, p);
        }

        private Vec3 NewDirection(Emitter e)
        {
            Vec3 axes = RandomAxes();
            // Unaimed emitters fire in a random direction over the whole sphere.
            if ((e.Flags & EmitterFlags.Aimed) == 0)
            {
                return VectorMath.Normalized(axes);
            }

            // The random vector's part along the unit emitter direction is removed, leaving the
            // perpendicular flat_dir. Lean is flat_dir minus the direction, and toward is its
            // length, about 1.414 for two perpendicular unit vectors.
            double dot = (double)axes.Y * e.Direction.Y + (double)axes.X * e.Direction.X + (double)axes.Z * e.Direction.Z;
            Vec3 flat_dir = VectorMath.Normalized(VectorMath.Sum(axes, VectorMath.Scale(e.Direction, (float)-dot)));
            Vec3 lean = VectorMath.Delta(e.Direction, flat_dir);
            float toward = (float)VectorMath.Magnitude(lean);
            lean = VectorMath.Normalized(lean);
            int reach = random.Next(e.Spread);
            // Example: Spread 50, a reach of 30 and toward 1.414 give a lean of about 0.42, which
            // is added to the direction before it is normalized.
            lean = VectorMath.Scale(lean, (float)(reach * (double)ConeStep * toward));
            return VectorMath.Normalized(VectorMath.Sum(e.Direction, lean));
        }

        private Vec3 Scattered(Emitter e, Vec3 at)
        {
            // Scatter at or below zero, or a zero draw, leaves the place unchanged; otherwise the
            // place moves reach units along a random unit direction.
            if (e.Scatter <= 0)
            {
                return at;
            }

            int reach = random.Next(e.Scatter);
            if (reach == 0)
            {
                return at;
            }

            return VectorMath.Sum(VectorMath.Scale(VectorMath.Normalized(RandomAxes()), reach), at);
        }

        private Vec3 RandomAxes()
        {
            // Order matters: X first, then Y, then Z, each a centered random offset.
            float x = AxisMiddle - random.Next(AxisRange);
            float y = AxisMiddle - random.Next(AxisRange);
            float z = AxisMiddle - random.Next(AxisRange);
            // The vector is not unit length; NewDirection and Scattered normalize it.
            return new Vec3(x, y, z);
        }
    }
}
