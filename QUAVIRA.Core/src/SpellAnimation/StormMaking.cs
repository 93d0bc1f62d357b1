using QUAVIRA.Core.Collision;

namespace QUAVIRA.Core.SpellAnimation;

/// <summary>
/// The spells that release a battery of small projectiles: lightning storms, rain, the
/// breathed sprays, the clouds that roll the ground and the ball shots. Each kind is given
/// its numbers here and handed to the routine that lays out its record.
/// </summary>
public sealed class StormMaking
{
    private EffectTable _effects;
    private StormAiming _aiming;
    private GameRandom _random;
    private TrigTables _trig;
    private IEffectSeams _seams;

    private const float StormInterval = 0.25f;
    private const float StormLeast = 4096f;
    private const float StormSpeed = 8192f;
    private const float StormSpread = 4096f;
    private const float StormDuration = 7f;
    private const float RainSpread = 3096f;
    private const float RainDuration = 5f;

    private const float FlameInterval = 0.125f;
    private const float FlameLeast = 96f;
    private const float FlameSpread = 640f;
    private const float BreathSpeed = 4096f;
    private const float BreathDuration = 3f;
    private const float CloudInterval = 0.1f;
    private const float CloudSpeed = 2048f;
    private const float CloudArgDuration = 20f;
    private const float BombSpeed = 6000f;
    private const float BallSpeed = 4096f;
    private const float BallDuration = 10f;
    private const float BoltInterval = 0.1f;
    private const int SporeCloud = 96;
    private const int OneCloud = 1;
    private const int TwinClouds = 2;
    private const float GasCloudTime = 20f;
    private const float SporeCloudTime = 5f;

    /// <summary>
    /// How far back along the shot the strike is struck: well clear of whatever casts it
    /// (ALLSTORM.C:381).
    /// </summary>
    private const float SkyBack = 5000f;

    /// <summary>
    /// The height above the target that the strike is released from (ALLSTORM.C:385).
    /// </summary>
    private const double SkyRise = 10000d;

    /// <summary>
    /// How far a breathed bomb falls over its flight: the one arc among them
    /// (ALLSTORM.C:433).
    /// </summary>
    private const float BombLift = -1f;

    /// <summary>
    /// The number of pieces in a ring, and the angle step between them (ALLSTORM.C:237,766).
    /// </summary>
    private const int RingStep = 32;

    /// <summary>
    /// The constructor only stores the shared services; no record is taken until a kind is started.
    /// </summary>
    public StormMaking(EffectTable effects, StormAiming aiming, GameRandom random, TrigTables trig, IEffectSeams seams)
    {
        _effects = effects;
        _aiming = aiming;
        _random = random;
        _trig = trig;
        _seams = seams;
    }

    /// <summary>
    /// <c>StartNewStorm</c> (ALLSTORM.C:190): the shared shell of the multi-shot effects. It
    /// picks the numbers from the kind and hands them to the kind's own routine; a kind it
    /// does not start gives false.
    /// </summary>
    public bool Start(int kind, Vec3 from, Vec3 to, int owner, int target, int spell, int attach)
    {
        // The kind is kept as a short on the record; every kind this switch accepts fits, but a
        // wider value would wrap.
        short word = (short)kind;
        // A kind not listed returns false before any record is touched.
        switch (kind)
        {
            case 61:
            case 62:
            case 63:
                NewStorm(kind, from, to, new Numbers(StormInterval, StormLeast, StormSpeed, StormSpread, StormDuration), spell, owner, target, word);
                return true;

            case 75:
            case 82:
                // The rains keep the storm's interval and speeds but narrow the spread to 3096 and
                // end after 5 seconds instead of 7.
                NewStorm(kind, from, to, new Numbers(StormInterval, StormLeast, StormSpeed, RainSpread, RainDuration), spell, owner, target, word);
                return true;

            case 24:
            case 25:
            case 67:
                NewBreath(kind, from, to, new Numbers(FlameInterval, FlameLeast, BreathSpeed, FlameSpread, BreathDuration), spell, owner, target, word, attach);
                return true;

            case 68:
            case 69:
            case 96:
                // NewCloud replaces the duration passed here, so CloudArgDuration never reaches
                // the record. Kind 96 gets one cloud; 68 and 69 get two.
                NewCloud(kind, from, to, new Numbers(CloudInterval, FlameLeast, CloudSpeed, FlameSpread, CloudArgDuration), spell, owner, target, word,
                    kind == SporeCloud ? OneCloud : TwinClouds);
                return true;

            case 4:
                // The bomb borrows the ball's duration with its own faster speed of 6000.
                NewBomb(kind, from, to, new Numbers(FlameInterval, FlameLeast, BombSpeed, FlameSpread, BallDuration), spell, owner, target, word, attach);
                return true;

            case 0:
            case 8:
            case 73:
            case 74:
            case 77:
                // Only kind 77 releases at the 0.1 interval; the other ball kinds use 0.125.
                NewBall(kind, from, to, new Numbers(kind == 77 ? CloudInterval : FlameInterval, FlameLeast, BallSpeed, FlameSpread, BallDuration), spell, owner, target, word, attach);
                return true;

            default:
                return false;
        }
    }

    /// <summary>
    /// <c>NewStorm</c> (ALLSTORM.C:344): loads a record from the numbers its kind hands over.
    /// The strike is struck from well back along the shot and far overhead, so the falling
    /// shots come down at a slant. Nothing is counted when no record is free.
    /// </summary>
    public void NewStorm(int kind, Vec3 from, Vec3 to, Numbers n, int spell, int owner, int target, short word)
    {
        StormRecord? r = Begin(kind, from, to, n, spell, owner, target, word);
        if (r == null)
        {
            return;
        }

        // The shot over the horizontal, from the far end to the struck point.
        Vec3 way = VectorMath.Delta(r.End, r.Start);
        // Flattening the shot keeps the offset horizontal, so the height comes from SkyRise alone.
        way.Y = 0f;
        // Example: a flattened way of (3, 0, 4) normalises to (0.6, 0, 0.8) and scales to (3000,
        // 0, 4000), so the start becomes End plus (3000, 10000, 4000).
        way = VectorMath.Scale(VectorMath.Normalized(way), SkyBack);
        Vec3 start = new Vec3((float)((double)r.End.X + (double)way.X), (float)((double)r.End.Y + (double)way.Y + SkyRise), (float)((double)r.End.Z + (double)way.Z));
        // Start goes by reference, so whatever the level test leaves in it is what the record
        // keeps.
        _seams.LevelHit(to, ref start);

        // This overwrites the caster's point that Begin stored; past the aiming above, from no
        // longer matters.
        r.Start = start;
        // The matrix is built only after Start moves, so the shots slant from the sky point down
        // to End.
        SetMatrix(r, VectorMath.Normalized(VectorMath.Delta(r.Start, r.End)));
        Count(r);
    }

    /// <summary>
    /// <c>NewBreath</c> (ALLSTORM.C:526): a spray swept from a moving origin, attached to the
    /// caster.
    /// </summary>
    public void NewBreath(int kind, Vec3 from, Vec3 to, Numbers n, int spell, int owner, int target, short word, int attach)
    {
        StormRecord? r = Begin(kind, from, to, n, spell, owner, target, word);
        if (r == null)
        {
            return;
        }

        // The attachment and counters are set before the aiming step is handed the record.
        r.Attach = attach;
        ClearCounters(r);
        _aiming.Breath(r);
        Count(r);
    }

    /// <summary>
    /// <c>NewCloud</c> (ALLSTORM.C:560): a cloud of gas or spores. When more than one cloud
    /// is asked for, the extra ones are started first, each on its own record; the spore
    /// cloud lasts a shorter time than the others.
    /// </summary>
    public void NewCloud(int kind, Vec3 from, Vec3 to, Numbers n, int spell, int owner, int target, short word, int clouds)
    {
        // Extras recurse with clouds 0, so they start no extras of their own. Each extra takes its
        // own free record; one that finds none is skipped and the loop goes on.
        if (clouds > 1)
        {
            clouds--;
            for (int i = 0; i < clouds; i++)
            {
                NewCloud(kind, from, to, n, spell, owner, target, word, 0);
            }
        }

        StormRecord? r = Begin(kind, from, to, new Numbers(n.Interval, n.LeastSpeed, n.Speed, n.Spread, kind == SporeCloud ? SporeCloudTime : GasCloudTime), spell, owner, target, word);
        if (r == null)
        {
            return;
        }

        r.CloudAge = 0f;
        // After the decrement, a pair of clouds leaves Attach 1 on this record and 0 on the extra;
        // a single cloud also leaves 1.
        r.Attach = clouds;
        ClearCounters(r);
        // Centre starts at Start as Begin stored it, after its Z pass.
        r.Centre = r.Start;
        Count(r);
    }

    /// <summary>
    /// <c>NewBomb</c> (ALLSTORM.C:630): the thrown bomb — one bottle, arced over its flight
    /// onto the point.
    /// </summary>
    public void NewBomb(int kind, Vec3 from, Vec3 to, Numbers n, int spell, int owner, int target, short word, int attach)
    {
        StormRecord? r = Begin(kind, from, to, n, spell, owner, target, word);
        if (r == null)
        {
            return;
        }

        r.Attach = attach;
        ClearCounters(r);
        _aiming.Breath(r);

        StormPiece first = Launch(r);
        // The bomb gets no speed of its own; its Life holds the record speed instead.
        first.Speed = 0f;
        first.Life = r.Speed;
        // The way is read after Breath, from whatever Start and End the record holds by then.
        Vec3 way = VectorMath.Normalized(VectorMath.Delta(r.Start, r.End));
        Vec3 go = way;
        // Adding -1 to the Y of a unit way and renormalising tips it down. For example, (1, 0, 0)
        // becomes about (0.707, -0.707, 0), which is 45 degrees below level.
        go.Y = (float)(way.Y + (double)BombLift);
        first.Direction = VectorMath.Normalized(go);
        Count(r);
    }

    /// <summary>
    /// <c>NewBall</c> (ALLSTORM.C:658): the energy ball and its like — one sphere fired
    /// along the way from the start to the end.
    /// </summary>
    public void NewBall(int kind, Vec3 from, Vec3 to, Numbers n, int spell, int owner, int target, short word, int attach)
    {
        StormRecord? r = Begin(kind, from, to, n, spell, owner, target, word);
        if (r == null)
        {
            return;
        }

        r.Attach = attach;
        ClearCounters(r);
        _aiming.Breath(r);

        StormPiece first = Launch(r);
        first.Speed = r.Speed;
        // Life is set to the same record speed as Speed.
        first.Life = r.Speed;

        Vec3 way = VectorMath.Normalized(VectorMath.Delta(r.Start, r.End));
        first.Direction = way;
        SetMatrix(r, way);
        Count(r);
    }

    /// <summary>
    /// <c>NewRing</c> (ALLSTORM.C:711): a ring of pieces sent out flat in every direction
    /// from one point.
    /// </summary>
    public void NewRing(int kind, Vec3 at, float speed, float duration)
    {
        StormRecord? r = FreeRecord();
        if (r == null)
        {
            return;
        }

        r.Kind = kind;
        Vec3 position = at;
        // The Z goes through the same X87 load and store as in Begin, so rings and storms round
        // their start alike.
        position.Z = X87.LoadStore(at.Z);
        r.Start = position;
        r.Speed = speed;
        r.Duration = duration;
        // The ring skips Begin, so owner, spell, target and End are not written here.
        r.ClearPieces();
        r.Count = 0;
        r.Age = 0f;
        r.Timer = 0f;
        r.FrameTimer = 0f;

        int frames = _seams.FrameCount(0);
        // All 32 pieces are filled, the record's full PieceCount.
        for (int i = 0; i < RingStep; i++)
        {
            StormPiece piece = r.Pieces[i];
            piece.Flags = StormPiece.Alive;
            piece.Position = r.Start;
            piece.Frame = _random.Next(frames);
            // Piece i is aimed at table angle i * 32: 0, 32, up to 992, in even steps. Y stays 0,
            // so the ring stays flat.
            piece.Direction = new Vec3(_trig.Sine(i * RingStep), 0f, _trig.Cosine(i * RingStep));
        }

        // The ring is taken into the table by hand, the same way Count does it; its Count field
        // stays 0.
        r.InUse = 1;
        _effects.StormCount += 1;
    }

    /// <summary>
    /// <c>ClearStormTable</c> (ALLSTORM.C:769).
    /// </summary>
    public void Clear()
    {
        foreach (StormRecord r in _effects.Storms)
        {
            r.Clear();
        }

        // The count is zeroed after every record is cleared, so FreeRecord then sees an empty
        // table.
        _effects.StormCount = 0;
    }

    /// <summary>
    /// The part that does not differ from kind to kind: takes a free record and loads it
    /// with the ends, the owner and the numbers. Null when no record is left.
    /// </summary>
    private StormRecord? Begin(int kind, Vec3 from, Vec3 to, Numbers n, int spell, int owner, int target, short word)
    {
        StormRecord? r = FreeRecord();
        if (r == null)
        {
            return null;
        }

        r.Kind = kind;
        r.End = to;
        // Only the start's Z passes through the X87 step; End is kept as given.
        r.Start = new Vec3(from.X, from.Y, X87.LoadStore(from.Z));
        r.Owner = owner;
        r.Spell = spell;
        r.Target = target;
        r.KindWord = word;
        r.Interval = n.Interval;
        r.LeastSpeed = n.LeastSpeed;
        r.Speed = n.Speed;
        r.Spread = n.Spread;
        r.Duration = n.Duration;
        // FrameTimer and the sweep counters are left as they were; the kinds that need them call
        // ClearCounters.
        r.ClearPieces();
        r.Count = 0;
        r.Age = 0f;
        r.Timer = 0f;
        return r;
    }

    /// <summary>
    /// The sweep and bunching start again from nothing (ALLSTORM.C:383 and the like).
    /// </summary>
    private static void ClearCounters(StormRecord r)
    {
        r.FrameTimer = 0f;
        r.SweepBack = r.Arrived = 0;
        r.Sweep = r.Age2 = 0f;
    }

    /// <summary>
    /// The first record not in use, or null when the table is full (ALLSTORM.C:363).
    /// </summary>
    private StormRecord? FreeRecord()
    {
        // At most 32 records run at once, whatever the length of the table.
        if (_effects.StormCount >= RingStep)
        {
            return null;
        }

        // The scan still returns null if every record is in use below that count.
        foreach (StormRecord r in _effects.Storms)
        {
            if (r.InUse == 0)
            {
                return r;
            }
        }

        return null;
    }

    /// <summary>
    /// The first shot goes out ahead of the rest, already made from the record
    /// (ALLSTORM.C:428,520,621,698).
    /// </summary>
    private static StormPiece Launch(StormRecord r)
    {
        StormPiece first = r.Pieces[0];
        first.Flags = StormPiece.Alive;
        first.Spell = r.Spell;
        first.Owner = r.Owner;
        first.Target = r.Target;
        first.Frame = 0;
        first.Position = r.Start;
        // Previous starts equal to Position, so the first move sweeps from the launch point.
        // Speed, Life and Direction are left to the caller.
        first.Previous = r.Start;
        return first;
    }

    /// <summary>
    /// The matrix on the way the shot flies, its side direction kept horizontal
    /// (ALLSTORM.C:496).
    /// </summary>
    private static void SetMatrix(StormRecord r, Vec3 way)
    {
        // Side is the way turned a quarter about the vertical, with Y dropped. It is not
        // normalised, so its length shrinks as the way steepens and is zero for a straight-down
        // way. Example: (0.6, 0, 0.8) gives (0.8, 0, -0.6).
        Vec3 side = new Vec3(way.Z, 0f, -way.X);
        r.Side = side;
        r.Up = VectorMath.Normalized(VectorMath.Cross(way, side));
        r.Forward = way;
    }

    /// <summary>
    /// Takes a laid-out shot into the running table (ALLSTORM.C:488).
    /// </summary>
    private void Count(StormRecord r)
    {
        // A record is counted only once it is laid out; the early returns leave the count alone.
        r.InUse = 1;
        _effects.StormCount += 1;
    }

    /// <summary>
    /// The numbers a storm kind is started with.
    /// </summary>
    public readonly record struct Numbers(float Interval, float LeastSpeed, float Speed, float Spread, float Duration);
}
