/*
 * Runs a fixed set of 1024 burst slots that share one pool of 4096 particles. Each burst owns a
 * doubly linked list through the pool, and spare particles form a singly linked free list headed
 * by Free. Create claims a slot, and Run calls Process on each used slot every frame. Process
 * moves the burst, ages its particles, spawns new ones through Add and tests its path with Hit.
 * Expired particles return to the free list and may start child bursts, and a finished burst with
 * no particles left is released by End, which reports the spell landing through the seams.
 */
using QUAVIRA.Core.Collision;

namespace QUAVIRA.Core.Particles;

public sealed class Bursts
{
    /// <summary>
    /// Type indices of the two bursts that StartRing places at the raised point.
    /// </summary>
    private const int RingSparks = 8;

    private const int RingBurst = 10;

    private const double RingRise = 1024.0;

    /// <summary>
    /// Initial spawn carry set by Create; with 0.8 already banked, a new burst spawns its first
    /// particle once a frame's rate share reaches 0.2.
    /// </summary>
    private const float FirstRemainder = 0.8f;

    private const double PerMs = 0.001;

    private const double BounceLift = 128.0;

    private const float BounceKeep = 0.6f;

    private const double FullTurn = 6.2831853;

    private const double HalfTurn = 3.14159265;

    private const float Pi = MathF.PI;

    /// <summary>
    /// Cap that Create writes into each burst's MaxParticles; Add refuses to go past it.
    /// </summary>
    public const int PoolSize = 4096;

    public const int RingKind = 51;

    private const int SlotParticles = 4096;
    public const int Slots = 1024;

    private const int Steps = 1024;

    private const int LastFrame = 255;

    /// <summary>
    /// Share turns a raw random value r into (r % 1024 - 512) / 512, which for non-negative r runs
    /// from -1 up to 511/512.
    /// </summary>
    private const double Middle = -512.0;

    private const double PerStep = 1.0 / 512;

    private const double Tiny = 1E-06;

    private readonly IReadOnlyList<BurstType> _types;
    private readonly Func<int> _random;
    private readonly IBurstSeams _seams;

    public Bursts(IReadOnlyList<BurstType> types, Func<int> crt, IBurstSeams seams)
    {
        _types = types;
        _random = crt;
        _seams = seams;
        // Every slot is allocated up front and reused through its Used flag, so the Burst objects
        // themselves are never replaced.
        All = Enumerable.Range(0, Slots).Select(_ => new Burst()).ToArray();
        Particles = NewPool();
    }

    public Burst[] All { get; }

    public BurstParticle[] Particles { get; }

    public IReadOnlyList<BurstType> Types => _types;

    /// <summary>
    /// Head of the free particle chain, linked through Next; -1 means the pool is exhausted. Its
    /// default of 0 matches the chain NewPool builds.
    /// </summary>
    public int Free { get; set; }

    /// <summary>
    /// Builds the pool as one chain 0, 1, …, 4095 with -1 at both ends, so the whole array starts
    /// as the free list.
    /// </summary>
    private static BurstParticle[] NewPool()
    {
        return Enumerable.Range(0, SlotParticles)
            .Select(i => new BurstParticle { Previous = i - 1, Next = i + 1 < SlotParticles ? i + 1 : -1 })
            .ToArray();
    }

    public void Clear()
    {
        foreach (Burst burst in All)
        {
            burst.Used = false;
        }

        // Overwrites every pool entry with fresh, fully chained particles, which drops all burst
        // lists at once; resetting Free to 0 makes the whole pool free again.
        Array.Copy(NewPool(), Particles, SlotParticles);
        Free = 0;
    }

    public int Create(int type, Vec3 from, Vec3 to, float speed, BurstFlags flags, int owner, int target, int spell, int carried)
    {
        // Takes the lowest-numbered unused slot; with all 1024 in use the request is dropped and
        // -1 returned.
        int index = Array.FindIndex(All, b => !b.Used);
        if (index == -1)
        {
            return -1;
        }

        Burst burst = All[index];
        BurstType burstType = _types[type];
        burst.Used = true;
        burst.Done = false;
        burst.Flags = flags;
        burst.Remainder = FirstRemainder;
        // A type duration of zero or less becomes -1, which Process never counts down, so such a
        // burst is marked done only by Hit or by reaching the type's MaxCount.
        burst.DurationMs = burstType.DurationMs > 0 ? burstType.DurationMs : -1;
        burst.First = carried;
        burst.Count = 0;

        // Particles handed over from another burst keep their positions but get a fresh velocity
        // from this type's ranges, without the Aimed offset, and are counted.
        for (int p = carried; p != -1; p = Particles[p].Next)
        {
            float yaw = Share(burstType.Yaw);
            float pitch = Share(burstType.Pitch);
            Particles[p].Velocity = VectorMath.Scale(Direction(pitch, yaw), Share(burstType.Speed));
            burst.Count++;
        }

        burst.Type = type;
        // Every new burst gets the full PoolSize cap, whatever the type's MaxCount.
        burst.MaxParticles = PoolSize;

        Vec3 position = from;
        position.Z = X87.LoadStore(from.Z);
        burst.Position = position;
        // Unit vector from 'from' toward 'to'; Process advances the burst along it.
        burst.Direction = VectorMath.Normalized(VectorMath.Delta(from, to));

        Vec3 goal = to;
        goal.Z = X87.LoadStore(to.Z);
        burst.Goal = goal;

        burst.Speed = speed;
        burst.Mark = 0;
        burst.Owner = owner;
        burst.Target = target;
        burst.Spell = spell;
        return index;
    }

    public void StartRing(Vec3 at, int owner, int target, int spell)
    {
        Vec3 raised = at;
        // Both bursts start 1024 above 'at' on Y, and only the second carries the spell, so only
        // it reports one. If no slot is free, either Create call is silently dropped.
        raised.Y = (float)(at.Y + RingRise);
        Create(RingSparks, raised, raised, 0f, default, owner, target, -1, -1);
        Create(RingBurst, raised, raised, 0f, default, owner, target, spell, -1);
    }

    private float Share((float, float) range)
    {
        // Draws centre plus scaled half-spread: with range (10, 4) and r = 768, (256 / 512) * 4 +
        // 10 = 12.
        return (float)((_random() % Steps + Middle) * PerStep * range.Item2 + range.Item1);
    }

    private double Share((int, int) range)
    {
        return (_random() % Steps + Middle) * PerStep * range.Item2 + range.Item1;
    }

    public void Run(int frameMs)
    {
        // Slots are visited in index order, so a burst created during this pass into a higher slot
        // is processed in the same frame, and one put into a lower slot waits for the next.
        foreach (Burst burst in All)
        {
            if (burst.Used)
            {
                Process(burst, frameMs);
            }
        }
    }

    public void Process(Burst b, int frameMs)
    {
        BurstType type = _types[b.Type];
        Vec3 before = b.Position;
        // The burst moves Direction * Speed per call, independent of frameMs.
        b.Position = VectorMath.Sum(VectorMath.Scale(b.Direction, b.Speed), b.Position);
        Vec3 after = b.Position;

        int current = b.First;
        while (current != -1)
        {
            // Next is read first because Age may unlink this particle and relink it into the free
            // list.
            int next = Particles[current].Next;
            Age(current, b, frameMs);
            current = next;
        }

        Vec3 moved = VectorMath.Delta(before, b.Position);
        // A done burst stops spawning and hit-testing but keeps aging its particles until the list
        // is empty.
        if (!b.Done)
        {
            Spawn(b, type, frameMs, moved);
            if ((b.Flags & BurstFlags.Unhindered) == 0)
            {
                Hit(b, type, before, after);
            }
        }

        if (b.DurationMs > 0)
        {
            // Example: 50 ms left at 16 ms frames goes 34, 18, 2, and the next frame sets Done and
            // 0.
            if (b.DurationMs > frameMs)
            {
                b.DurationMs -= frameMs;
            }
            else
            {
                b.Done = true;
                b.DurationMs = 0;
            }
        }

        if (b.Done && b.First == -1)
        {
            End(b);
        }
    }

    private void Spawn(Burst b, BurstType t, int frameMs, Vec3 moved)
    {
        int count;
        Vec3 offset = moved;
        // FixedCount spawns the chopped Rate.Item1 particles every call, regardless of frameMs.
        if ((t.Flags & BurstTypeFlags.FixedCount) != 0)
        {
            count = X87.Chop(t.Rate.Item1);
        }
        else
        {
            // Rate is per second: at 20 ms with a drawn rate of 100 and carry 0.8, due = 0.02 *
            // 100 + 0.8 = 2.8, so 2 spawn and 0.8 carries over. The move is then split into count
            // equal steps.
            double due = frameMs * PerMs * ((_random() % Steps + Middle) * PerStep * t.Rate.Item2 + t.Rate.Item1) + b.Remainder;
            count = X87.Chop(due);
            b.Remainder = (float)(due - count);
            moved = VectorMath.Scale(moved, (float)(1.0 / count));
            offset = moved;
        }

        for (int i = 0; i < count; i++)
        {
            if (!Add(b, t))
            {
                break;
            }

            // Unless Relative, the newest particle, which Add puts at the list head, is placed at
            // the burst position minus offset, each one a step further back, spreading spawns
            // along the segment travelled this frame.
            if ((b.Flags & BurstFlags.Relative) == 0 && b.First != -1)
            {
                BurstParticle first = Particles[b.First];
                first.Position = VectorMath.Delta(offset, VectorMath.Sum(first.Position, b.Position));
                offset = VectorMath.Sum(offset, moved);
            }

            if (b.First != -1)
            {
                // Each new particle is pre-advanced by the type's FirstStepMs; if its life is
                // already zero this frees it instead.
                Age(b.First, b, t.FirstStepMs);
            }

            // Reaching the type's MaxCount, where 0 means no limit, ends spawning for good.
            if (t.MaxCount != 0 && t.MaxCount <= b.Count)
            {
                b.Done = true;
                return;
            }
        }
    }

    private void Hit(Burst b, BurstType t, Vec3 from, Vec3 to)
    {
        // Bit 4 of the level result marks a hit. Both tests take 'to' by reference, so the model
        // test sees the segment as left by the level test, and the burst is placed at the final
        // 'to'.
        bool landed = (_seams.LevelHit(from, ref to) & 4) != 0;
        int model = _seams.ModelHit(from, ref to, b.Owner, b.Target);
        if (model >= 0)
        {
            b.Target = model;
            landed = true;
        }

        if (!landed)
        {
            return;
        }

        b.Position = to;
        _seams.LandSpell(b.Spell, b.Owner, b.Target, b.Position);
        // Clearing Spell means End later reports the landing with -1.
        b.Spell = -1;
        b.Done = true;
        // A child at impact needs both the burst's ChildAtHit flag and a type Child; Child is
        // one-based, hence Child - 1.
        if ((b.Flags & BurstFlags.ChildAtHit) == 0 || t.Child == 0)
        {
            return;
        }

        // HandsOnAtHit passes the whole particle list to the child with this burst's flags;
        // clearing First lets this burst end without freeing those particles.
        if ((b.Flags & BurstFlags.HandsOnAtHit) != 0)
        {
            Create(t.Child - 1, b.Position, b.Position, 0f, b.Flags, -1, -1, -1, b.First);
            b.First = -1;
            return;
        }

        Create(t.Child - 1, b.Position, b.Position, 0f, default, -1, -1, -1, -1);
    }

    private bool Add(Burst b, BurstType t)
    {
        // Fails when the pool has no free particle or the burst is at its cap, and Spawn then
        // stops for this frame.
        if (Free == -1 || b.MaxParticles <= b.Count)
        {
            return false;
        }

        // Pops the free head and pushes it onto the front of the burst's list, fixing the old
        // head's Previous link.
        int index = Free;
        BurstParticle particle = Particles[index];
        Free = particle.Next;
        particle.Previous = -1;
        particle.Next = b.First;
        if (b.First != -1)
        {
            Particles[b.First].Previous = index;
        }

        b.First = index;
        particle.Mark = 0;
        particle.Position = default;

        (float basePitch, float baseYaw) = Rotation(b.Direction);
        float yaw = Share(t.Yaw);
        float pitch = Share(t.Pitch);
        if ((t.Flags & BurstTypeFlags.Aimed) != 0)
        {
            yaw = (float)((double)yaw + baseYaw);
            pitch = (float)((double)pitch + basePitch);
        }

        particle.Velocity = VectorMath.Scale(Direction(pitch, yaw), Share(t.Speed));
        particle.Size = (float)Share(t.Size);
        particle.LifeMs = X87.Chop(Share(t.LifeMs));
        if (t.Picture == -1)
        {
            particle.Frame = 0;
        }
        else
        {
            int frames = _seams.FrameCount(t.Picture);
            // The start frame is random within the picture's frame count, putting animations out
            // of phase.
            particle.Frame = _random() % frames;
        }

        b.Count++;
        return true;
    }

    private bool Age(int at, Burst b, int ms)
    {
        BurstParticle particle = Particles[at];
        BurstType type = _types[b.Type];

        if (particle.LifeMs > 0)
        {
            Vec3 from = particle.Position;
            // Movement is capped at the remaining life: a particle with 5 ms left in a 16 ms frame
            // moves for 0.005 s.
            float step = (float)((ms < particle.LifeMs ? ms : particle.LifeMs) * PerMs);
            Vec3 to = VectorMath.Sum(particle.Position, VectorMath.Scale(particle.Velocity, step));
            particle.Position = to;
            // On a level hit a Bouncing particle has its Y velocity reversed, is set at the
            // reported point raised 128 on Y, and keeps 0.6 of its velocity.
            if ((b.Flags & BurstFlags.Bouncing) != 0 && (_seams.LevelHit(from, ref to) & 4) != 0)
            {
                Vec3 velocity = particle.Velocity;
                velocity.Y = -particle.Velocity.Y;
                particle.Velocity = velocity;

                Vec3 lifted = to;
                lifted.Y = (float)(to.Y + BounceLift);
                particle.Position = lifted;
                particle.Velocity = VectorMath.Scale(particle.Velocity, BounceKeep);
            }
            else
            {
                particle.Position = to;
            }

            // Gravity is applied for the full ms, not the capped step.
            particle.Velocity = VectorMath.Sum(particle.Velocity, VectorMath.Scale(type.Gravity, (float)(ms * PerMs)));
            particle.Frame++;
            // Frames wrap at the picture's frame count, or after 255 when the type has no picture.
            if (type.Picture != -1 ? particle.Frame >= _seams.FrameCount(type.Picture) : particle.Frame > LastFrame)
            {
                particle.Frame = 0;
            }

            // Life may reach zero or below here; the particle still counts as live this call and
            // is removed on the next Age.
            particle.LifeMs -= ms;
            return true;
        }

        // Unlinks the expired particle, updating First when it was the head, then pushes it onto
        // the free list.
        if (particle.Previous != -1)
        {
            Particles[particle.Previous].Next = particle.Next;
        }
        else
        {
            b.First = particle.Next;
        }

        if (particle.Next != -1)
        {
            Particles[particle.Next].Previous = particle.Previous;
        }

        particle.Next = Free;
        b.Count--;
        Free = at;

        // A dying particle spawns its type's child unless the burst keeps its child for impact
        // through ChildAtHit.
        if (type.Child <= 0 || (b.Flags & BurstFlags.ChildAtHit) != 0)
        {
            return false;
        }

        Vec3 toward = VectorMath.Sum(particle.Position, particle.Velocity);
        // The child starts at the particle and heads along its velocity; with ChildKeepsSpeed it
        // moves at the particle's speed per call, otherwise it stays put.
        float speed = (b.Flags & BurstFlags.ChildKeepsSpeed) != 0 ? (float)VectorMath.Magnitude(particle.Velocity) : 0f;
        Create(type.Child - 1, particle.Position, toward, speed, b.Flags, -1, -1, -1, -1);
        return false;
    }

    private void End(Burst b)
    {
        BurstType type = _types[b.Type];
        int carried = -1;
        // ChildAtEnd starts a Relative child at the burst's position and heading, and
        // HandsOnParticles passes it the remaining particle list.
        if (type.Child > 0 && (type.Flags & BurstTypeFlags.ChildAtEnd) != 0)
        {
            carried = (type.Flags & BurstTypeFlags.HandsOnParticles) != 0 ? b.First : -1;
            Vec3 toward = VectorMath.Sum(b.Position, b.Direction);
            Create(type.Child - 1, b.Position, toward, 0f, BurstFlags.Relative, -1, -1, -1, carried);
        }

        // Particles not handed on go back in one splice: walk to the tail and link it to the free
        // head.
        if (carried == -1 && b.First != -1)
        {
            int last = b.First;
            while (Particles[last].Next != -1)
            {
                last = Particles[last].Next;
            }

            Particles[last].Next = Free;
            Free = b.First;
            b.First = -1;
        }

        // After Hit has landed the spell, this call gets -1.
        _seams.LandSpell(b.Spell, b.Owner, b.Target, b.Position);
        b.Used = false;
    }

    /// <summary>
    /// Unit vector with pitch toward +Y: (-sin yaw · cos pitch, sin pitch, cos yaw · cos pitch), so
    /// angles (0, 0) give (0, 0, 1).
    /// </summary>
    private static Vec3 Direction(float pitch, float yaw)
    {
        double cosPitch = X87.Cos(pitch);
        return new Vec3((float)(cosPitch * -X87.Sin(yaw)), (float)X87.Sin(pitch), (float)(X87.Cos(yaw) * cosPitch));
    }

    /// <summary>
    /// Inverts Direction: pitch from asin of Y, and when Z lies beyond ±1e-6, yaw from the
    /// arctangent of -X/Z, shifted by π when Z &lt; 0 and by 2π when Z &gt; 0 and X &gt; 0, keeping
    /// yaw in 0 to 2π. Example: (0, 0, -1) gives pitch 0 and yaw π.
    /// </summary>
    private static (float, float) Rotation(Vec3 d)
    {
        float pitch = (float)X87.Asin(d.Y);
        float yaw;
        if (X87.Above(d.Z, Tiny) || X87.Below(d.Z, -Tiny))
        {
            yaw = (float)X87.Atan2((double)(-d.X) / d.Z, 1.0);
            if (X87.Below(d.Z, -Tiny))
            {
                yaw = (float)(yaw + HalfTurn);
            }
            else if (X87.Above(d.X, Tiny))
            {
                yaw = (float)(yaw + FullTurn);
            }
        }
        else
        {
            yaw = X87.Above(0.0, d.X) ? 0f : Pi;
        }

        return (pitch, yaw);
    }
}
