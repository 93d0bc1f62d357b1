using QUAVIRA.Core.Camera;
using QUAVIRA.Core.Collision;
using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.Fight;
using QUAVIRA.Core.Physics;
using QUAVIRA.Core.SpellAnimation;
using QUAVIRA.Core.World;

namespace QUAVIRA.Core.Particles;

/// <summary>
/// The long trailing particle bursts: the glowing fire and
/// lightning of bolts and spheres, streaming behind the missile with
/// their own carried geometry.
/// </summary>
public sealed class ParticleTrails(CreatureTable creatures, IReadOnlyList<SpellFacts> spells, GameRandom random, IEffectSeams seams)
{
    /// <summary>
    /// The eight trail slots.
    /// </summary>
    public const int Count = 8;

    /// <summary>
    /// Glow look: wide scatter, few points and a fast rise. Look 3 also turns on sprites, picture
    /// frames and the victim-only hit test.
    /// </summary>
    private const int GlowSpread = 1536;
    private const int GlowPoints = 8;
    private const int GlowRise = 4;
    private const int GlowLook = 3;

    /// <summary>
    /// Plain look: tight scatter, more points and a slow rise. Any model hit lands the trail.
    /// </summary>
    private const int PlainSpread = 256;
    private const int PlainPoints = 16;
    private const int PlainRise = 1;
    private const int PlainLook = 2;

    /// <summary>
    /// Each trail holds 16 sets. A set lives from age 1 until its age reaches 16, which is 15
    /// advances.
    /// </summary>
    private const int Sets = 16;
    /// <summary>
    /// Each new set sits one step of 256 units ahead of the previous head.
    /// </summary>
    private const float StepLength = 256;

    private const int KindOne = 1;
    private const int Kind39Pictures = 44;
    private const int Kind5Pictures = 43;
    private const int Kind3Pictures = 45;

    /// <summary>
    /// A landing trail ends in the big impact burst.
    /// </summary>
    private const int BurstLanding = 4;

    private const double StepRateScale = 0.001;
    private const float GlowSize = 128;
    private const double ThrottleUnit = 45;
    /// <summary>
    /// Cosine bound for homing. The aim may bend only while it stays within about 25.8 degrees of
    /// the direction.
    /// </summary>
    private const float HomingCone = 0.9f;
    private const double ChestShare = 0.75;
    private const int AimLow1 = 11;
    private const int AimLow2 = 15;
    private const int CreatureSpells = 1000;
    private const int NoSpellReads = 4;
    private const int SpriteSizes = 8;
    private const float NearLimit = 5;
    private const int LandingBurst = 0;
    private const int ModelFlagsGlow = 16;
    /// <summary>
    /// 14336 units is 56 steps of 256 away from the shooter.
    /// </summary>
    private const double DissolveReach = 14336;

    /// <summary>
    /// The eight trail slots.
    /// </summary>
    public ParticleTrail[] All { get; } = [.. Enumerable.Range(0, Count).Select(_ => new ParticleTrail())];

    /// <summary>
    /// Whether a kind makes a trail at all.
    /// </summary>
    /// <param name="kind">The shoot kind.</param>
    /// <returns>True for the bolt-type kinds.</returns>
    public static bool Makes(int kind) => kind is KindOne or 3 or 5 or 39;

    /// <summary>
    /// Starts a trail.
    /// </summary>
    /// <param name="kind">The spell kind.</param>
    /// <param name="from">The launch point.</param>
    /// <param name="facing">The launch attitude.</param>
    /// <param name="to">The aim.</param>
    /// <param name="owner">The shooter slot.</param>
    /// <param name="target">The target slot.</param>
    /// <param name="spell">The spell index.</param>
    /// <param name="flags">The spell flags (bit 4 no-head, bit 5 plane flight).</param>
    /// <param name="camera">The camera, for fitting the sets already past.</param>
    /// <returns>The slot, or -1 when every slot is taken.</returns>
    public int Start(int kind, Vec3 from, Mat3 facing, Vec3 to, int owner, int target, int spell, short flags, CameraState camera)
    {
        // The first free slot is reused. A slot frees itself in Draw once all its sets have aged
        // out.
        int at = Array.FindIndex(All, t => t.InUse is false);
        if (at == -1)
        {
            return -1;
        }
        ParticleTrail trail = All[at];

        if (kind == KindOne)
        {
            // Landing must be set after Init, because Init resets it to zero.
            Init(trail, from, facing, to, PlainSpread, PlainPoints, PlainRise, PlainLook, EffectMaking.Speed(kind));
            trail.Landing = BurstLanding;
        }
        else
        {
            Init(trail, from, facing, to, GlowSpread, GlowPoints, GlowRise, GlowLook, EffectMaking.Speed(kind));
            // Kind 3 takes the default picture set.
            trail.Pictures = kind switch
            {
                5 => Kind5Pictures,
                39 => Kind39Pictures,
                _ => Kind3Pictures,
            };
        }
        NewSet(trail);
        Draw(trail, camera);
        trail.Owner = owner;
        trail.Victim = target;
        trail.Spell = spell;
        trail.Hit = 0;
        trail.Flags = (ushort)flags;
        trail.Kind = (short)kind;
        return at;
    }

    /// <summary>
    /// Lays a trail out in its flight plane.
    /// </summary>
    /// <param name="t">The trail.</param>
    public static void Init(ParticleTrail t, Vec3 from, Mat3 facing, Vec3 to, int spread, int points, int rise, int look, float speed)
    {
        Vec3 forward = new(facing.M20, facing.M21, facing.M22);
        t.Newest = 0;
        t.Clock = 0;
        t.StepCarry = 0;
        t.Look = look;
        t.StepLength = StepLength;
        t.Spread = spread;
        t.SetCount = Sets;
        t.PointCount = points;
        t.Rise = rise;
        // Example: a speed of 1000 gives a step rate of 1.
        t.StepRate = (float)(speed * StepRateScale);
        t.Direction = VectorMath.NormalizedByInverse(forward);
        // Velocity has the step length as its magnitude, and Track keeps that magnitude when it
        // steers.
        t.Velocity = VectorMath.Scale(forward, StepLength);
        t.Head = from;
        t.InUse = true;
        t.Hit = 0;
        // Back starts at the launch point, so the first wall sweep has a start.
        t.Back = from;

        //  store -direction, dot with the aim point: the plane would pass
        //  through the target, with which the MISS test compares
        t.PlaneNormal = VectorMath.Negated(forward);
        t.PlaneDistance =
            (float)((double)to.X * t.PlaneNormal.X + (double)to.Y * t.PlaneNormal.Y + (double)to.Z * t.PlaneNormal.Z);
        if (look == GlowLook)
        {
            t.SpriteSize = GlowSize;
            t.PictureFrame = 0;
        }
        t.Landing = 0;
    }

    /// <summary>
    /// Rolls a new set.
    /// </summary>
    /// <param name="t">The trail.</param>
    public void NewSet(ParticleTrail t)
    {
        // Subtracting half centres the random scatter on the head.
        int half = t.Spread >> 1;
        int len = 0;
        // When all 16 sets are live, no set is added and the head does not move this step.
        while (len < t.SetCount && t.Sets[len].Age != 0)
        {
            len++;
        }
        if (len == t.SetCount)
        {
            return;
        }
        t.Newest = len;
        TrailSet set = t.Sets[len];
        set.Age = 1;

        // mark keeps the previous head as the start of this step's model sweep.
        Vec3 mark = t.Head;
        t.Head = VectorMath.Sum(t.Velocity, t.Head);
        set.Head = t.Head;
        for (int i = 0; i < t.PointCount; i++)
        {
            float x = (float)((double)(random.Next(t.Spread) - half) + t.Head.X);
            float y = (float)((double)(random.Next(t.Spread) - half) + t.Head.Y);
            float z = (float)((double)(random.Next(t.Spread) - half) + t.Head.Z);
            set.Points[i] = new Vec3(x, y, z);
        }

        if ((t.Flags & 32) != 0)
        {
            double px = (double)t.Head.X + t.Velocity.X;
            double py = (double)t.Head.Y + t.Velocity.Y;
            double pz = (double)t.Head.Z + t.Velocity.Z;
            double side = px * t.PlaneNormal.X + py * t.PlaneNormal.Y + pz * t.PlaneNormal.Z;
            // The normal points backward, so side minus distance is at most zero once the next
            // head is at or past the aim point along the launch line.
            if (side - t.PlaneDistance <= 0)
            {
                t.Hit = 1;
            }
            return;
        }

        Vec3 end = t.Head;

        if (t.Look == GlowLook)
        {
            // Only the victim stops a glow trail. Other models met on the way are ignored.
            int creature = seams.ModelHit(null, mark, ref end, t.Owner, t.Victim, ModelFlagsGlow, out _);
            t.Hit = (byte)(creature != -1 && creature == t.Victim ? 1 : 0);
            return;
        }

        int models = seams.ModelHit(null, mark, ref end, t.Owner, t.Victim, 0, out _);
        if (models == -1)
        {
            t.Hit = 0;
            return;
        }
        // Whatever model a plain trail meets becomes its victim. A result of -2 clears the victim.
        t.Victim = models == -2 ? -1 : models;
        t.Hit = 1;
    }

    /// <summary>
    /// Advances every set one age.
    /// </summary>
    /// <param name="t">The trail.</param>
    public void Advance(ParticleTrail t)
    {
        for (int slot = 0; slot < t.SetCount; slot++)
        {
            TrailSet set = t.Sets[slot];
            if (set.Age == 0)
            {
                continue;
            }
            // Reaching age 16 frees the set, and a freed set is not raised.
            set.Age++;
            if (set.Age >= t.SetCount)
            {
                set.Age = 0;
            }
            if (set.Age == 0)
            {
                continue;
            }
            for (int i = 0; i < t.PointCount; i++)
            {
                Vec3 point = set.Points[i];
                // Points drift up by at least Rise per step.
                point.Y = random.Next(t.Rise) + t.Rise + point.Y;
                set.Points[i] = point;
            }
        }
    }

    /// <summary>
    /// Steers a homing trail along the direction to its target.
    /// </summary>
    /// <param name="t">The trail.</param>
    public void Track(ParticleTrail t)
    {
        if ((t.Flags & 32) != 0)
        {
            return;
        }
        float speed = (float)VectorMath.Magnitude(t.Velocity);
        // Victim -1 is tested before the creature table is indexed.
        if (t.Victim == -1 || creatures[t.Victim].InUse == 0)
        {
            return;
        }

        // Spells numbered 1000 and up are used as their own number. A spell of -1 reads as 4.
        int number = t.Spell >= CreatureSpells ? t.Spell
            : t.Spell != -1 ? spells[t.Spell].Id : NoSpellReads;

        Creature target = creatures[t.Victim];
        Vec3 place = target.Position;
        switch (number)
        {
            // These two aim at the position itself. All others aim three quarters of the height
            // above it: a height of 200 aims 150 up.
            case AimLow1 or AimLow2:
                break;
            default:
                place.Y = (float)(target.Height * ChestShare + place.Y);
                break;
        }

        //  normalize the head's offset with the old library reciprocal;
        //  hold the old velocity when the bend is too sharp
        Vec3 offset = VectorMath.NormalizedByInverse(VectorMath.Delta(t.Head, place));
        // Direction is set only in Init, so the cone is measured from the launch line. Glow trails
        // always steer.
        if (X87.AboveOrEqual(VectorMath.Dot(t.Direction, offset), HomingCone) || t.Look == GlowLook)
        {
            t.Velocity = VectorMath.Scale(offset, speed);
        }
    }

    /// <summary>
    /// Whole sets fit in the time: only the newest one moves.
    /// </summary>
    /// <param name="t">The trail.</param>
    /// <param name="throttle">Seconds.</param>
    public void Throttle(ParticleTrail t, float throttle)
    {
        t.Clock = (float)(throttle * ThrottleUnit + t.Clock);
        double steps = (double)t.Clock * t.StepRate / t.StepLength;
        t.Clock = (float)((double)t.Clock - X87.Chop(t.Clock));

        // Back is the head before this frame's steps. TestHead sweeps from it, and the landing
        // burst is placed there.
        t.Back = t.Head;

        // Fractional steps carry over: 2.3 owed runs 2 steps and keeps 0.3.
        float owed = (float)(steps + t.StepCarry);
        int whole = X87.Chop(owed);
        t.StepCarry = (float)((double)owed - whole);
        for (int i = 0; i < whole; i++)
        {
            // After a hit no new sets are made, so the head stops while the old sets age out.
            if (t.Hit == 0)
            {
                NewSet(t);
            }
            Advance(t);
        }

        if (t.Look == GlowLook)
        {
            int frames = seams.FrameCount(t.Pictures);
            t.PictureFrame++;
            // Frames run from 0 through frames inclusive before wrapping.
            if (t.PictureFrame > frames)
            {
                t.PictureFrame = 0;
            }
        }
    }

    /// <summary>
    /// Dissolves a flight that strayed too far from its shooter.
    /// </summary>
    /// <param name="t">The trail.</param>
    public void CheckReach(ParticleTrail t)
    {
        // Without a live owner there is no reach limit.
        if (t.Owner < 0 || creatures[t.Owner].InUse == 0)
        {
            return;
        }
        if (!X87.Above(VectorMath.Magnitude(VectorMath.Delta(
                creatures[t.Owner].Position, t.Head)), DissolveReach))
        {
            return;
        }
        // Clearing Spell means no spell lands, and setting Hit stops the head.
        t.Victim = -1;
        t.Spell = -1;
        t.Hit = 1;
    }

    /// <summary>
    /// Advances every live trail.
    /// </summary>
    /// <param name="throttle">The frame's seconds.</param>
    public void Run(float throttle)
    {
        foreach (ParticleTrail t in All)
        {
            if (t.InUse is not true)
            {
                continue;
            }
            Track(t);
            // Landing effects fire only on the frame Hit first turns non-zero. ClearMark rearms
            // this.
            byte wasHit = t.Hit;
            Throttle(t, throttle);

            //  the head is not down yet: look for the terrain, then for a
            //  tree wall the head has slipped through
            if (t.Hit == 0)
            {
                TestHead(t);
            }
            seams.Light(t.Head);
            CheckReach(t);

            if (wasHit != 0 || t.Hit == 0)
            {
                continue;
            }
            if (t.Spell != -1)
            {
                seams.LandSpell(t.Spell, t.Owner, t.Victim, t.Head);
                // Spell is cleared so it lands only once.
                t.Spell = -1;
            }
            if (t.Landing is 3 or BurstLanding)
            {
                seams.Burst(LandingBurst, t.Back);
            }
        }
    }

    /// <summary>
    /// Looks for the terrain and walls past the head.
    /// </summary>
    private void TestHead(ParticleTrail t)
    {
        // Terrain and tree walls are tested only outside every area and area bound.
        if (seams.Areas.AreaAt(t.Head) == -1 && seams.Areas.AreaBoundsAt(t.Head) == -1)
        {
            if (X87.Above(seams.TerrainBase(t.Head, false).Y, t.Head.Y))
            {
                t.Hit = 1;
                return;
            }
            if (seams.TreeWall(t.Head))
            {
                t.Hit = 1;
                return;
            }
        }
        // Flag bit 2 skips the level sweep.
        if ((t.Flags & 4) != 0)
        {
            return;
        }
        Vec3 end = t.Head;
        // Bit 4 of the level sweep result decides Hit here. The head is pulled back to where the
        // sweep ended.
        t.Hit = (byte)(seams.LevelHit(t.Back, ref end) & 4);
        t.Head = end;
    }

    /// <summary>
    /// Draws every live trail.
    /// </summary>
    /// <param name="camera">The camera.</param>
    public void DrawAll(CameraState camera)
    {
        foreach (ParticleTrail t in All)
        {
            if (t.InUse is true)
            {
                Draw(t, camera);
            }
        }
    }

    /// <summary>
    /// Transforms and pictures the sets of one trail.
    /// </summary>
    /// <param name="t">The trail.</param>
    /// <param name="camera">The camera.</param>
    public void Draw(ParticleTrail t, CameraState camera)
    {
        int alive = 0;
        for (int i = 0; i < t.SetCount; i++)
        {
            alive += t.Sets[i].Age != 0 ? 1 : 0;
        }
        // A trail with no live set gives its slot back to the pool.
        if (alive == 0)
        {
            t.InUse = false;
            return;
        }

        for (int slot = 0; slot < t.SetCount; slot++)
        {
            TrailSet set = t.Sets[slot];
            if (set.Age == 0)
            {
                continue;
            }

            //  the younger the set, the more of its points are drawn
            int count = X87.Chop(t.PointCount * ((double)(t.SetCount - set.Age) / t.SetCount));
            for (int i = 0; i < count; i++)
            {
                if (t.Look != GlowLook || X87.BitsBelow(Depth(set.Points[i], camera), NearLimit))
                {
                    continue;
                }
                seams.FrameCount(t.Pictures);
                random.Next(SpriteSizes);
            }
        }
    }

    /// <summary>
    /// The depth of a point along the camera's axis.
    /// </summary>
    /// <param name="at">The point.</param>
    /// <param name="camera">The camera.</param>
    /// <returns>The turned depth.</returns>
    public static float Depth(Vec3 at, CameraState camera)
    {
        // The camera-to-point offset is turned into view space, and its Z is the depth.
        Vec3 turned = VectorMath.Delta(camera.Position, at)
            .Turned(camera.View);
        return turned.Z;
    }

    /// <summary>
    /// Clears the mark of a trail that did land.
    /// </summary>
    /// <param name="slot">The slot.</param>
    public void ClearMark(int slot)
    {
        // Out-of-range slots are ignored.
        if (slot >= 0 && slot < Count)
        {
            All[slot].Hit = 0;
        }
    }
}
