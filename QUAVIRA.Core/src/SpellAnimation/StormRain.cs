using QUAVIRA.Core.Collision;
using QUAVIRA.Core.Particles;
using QUAVIRA.Core.Physics;

namespace QUAVIRA.Core.SpellAnimation;

/// <summary>
/// The falling rain shots: lightning and the rains of stones, fire and ice, with the bursts
/// and sparks they throw where they land (ALLSTORM.C:1586 and after).
/// </summary>
public sealed class StormRain
{
    private EffectTable _effects;
    private GameRandom _random;
    private TrigTables _trig;
    private IEffectSeams _seams;

    /// <summary>
    /// The storm kind whose single spell is landed only once.
    /// </summary>
    private const int LightningStorm = 82;

    /// <summary>
    /// The hit result read as a solid victim (ALLSTORM.C:1774/1776).
    /// </summary>
    private const int Solid = 4;

    /// <summary>
    /// The model came back as nothing (ALLSTORM.C:1646).
    /// </summary>
    private const int NoOne = -1;

    /// <summary>
    /// The result names no model (ALLSTORM.C:1781).
    /// </summary>
    private const int NoModel = -2;

    /// <summary>
    /// The burst kinds the storm's rain falls to (ALLSTORM.C:1651,1702).
    /// </summary>
    private const int FireBurst = 38;
    private const int RockBurst = 64;
    private const int IceBurst = 65;
    private const int BloodBurst = 76;
    private const int BoltBurst = 83;

    /// <summary>
    /// The angle of a full turn, the scale the routines share with the trigonometry tables
    /// (ALLSTORM.C:1606).
    /// </summary>
    private const int Turn = 1023;

    /// <summary>
    /// The sparks thrown where a shot lands (ALLSTORM.C:1648,1699).
    /// </summary>
    private static readonly EmitterStart FireSparks = new EmitterStart(22, 88, -1, -1, EmitterFlags.None, 1f);
    private static readonly EmitterStart StoneSparks = new EmitterStart(23, 2, -1, -1, EmitterFlags.None, 1f);
    private static readonly EmitterStart BloodSparks = new EmitterStart(9, -1, -1, -1, EmitterFlags.None, 1f);
    private static readonly EmitterStart BoltSparks = new EmitterStart(10, -1, -1, -1, EmitterFlags.None, 1f);

    public StormRain(EffectTable effects, GameRandom random, TrigTables trig, IEffectSeams seams)
    {
        _effects = effects;
        _random = random;
        _trig = trig;
        _seams = seams;
    }

    /// <summary>
    /// <c>HandleStormCreation</c> (ALLSTORM.C:1595): every shot the elapsed time is due, the
    /// pieces taken from the start of the record up.
    /// </summary>
    public void Create(StormRecord r)
    {
        // The timer is charged before the loop, so shots owed beyond the free pieces are lost, not
        // carried over.
        int due = PiecesDue(r, _effects.FrameSeconds);
        for (int i = 0; i < due; i++)
        {
            // Searching from 0 reuses the lowest freed piece first.
            StormPiece? piece = r.FreePiece(0);
            if (piece == null)
            {
                return;
            }

            // The strike is scattered over the spread, the speed between the least the record
            // allows and the one it was made up from (ALLSTORM.C:1606).
            int bearing = _random.Next(Turn);
            // The spread is chopped to an int before the offset is drawn: 4096 for storms and 3096
            // for the rains.
            int wide = _random.Next(X87.Chop(r.Spread));
            // The offset lies horizontally around Start, which for a storm is the sky point, so
            // each shot starts high up at a different place.
            Vec3 position = VectorMath.Sum(r.Start, VectorMath.Scale(new Vec3(_trig.Sine(bearing), 0f, _trig.Cosine(bearing)), wide));
            // The level test runs from End toward the drawn point and may change position by
            // reference.
            _seams.LevelHit(r.End, ref position);

            piece.Position = position;
            piece.Previous = position;
            // Example for a storm: Speed 8192 less LeastSpeed 4096 is 4096, so the speed is 4096
            // plus Next(4096).
            piece.Speed = (float)(_random.Next(X87.Chop(r.Speed - (double)r.LeastSpeed)) + (double)r.LeastSpeed);
            piece.Flags = StormPiece.Alive;
            piece.Spell = r.Spell;
            piece.Owner = r.Owner;
            piece.Target = r.Target;
            r.Count += 1;
        }
    }

    /// <summary>
    /// How many shots the elapsed time owes a record (ALLSTORM.C:1643,1893). The elapsed
    /// time is added to the record's timer, and the whole shots are taken off it.
    /// </summary>
    public static int PiecesDue(StormRecord r, float seconds)
    {
        // Nothing is owed once 32 shots are counted. An interval of zero or less owes nothing,
        // which also keeps the division below off zero.
        if (r.Count >= 32 || !X87.Below(0d, r.Interval))
        {
            return 0;
        }

        // The sum is done in double and stored back to the float timer before the division.
        double timePassed = seconds + (double)r.Timer;
        r.Timer = (float)timePassed;

        // Example: an interval of 0.25, a timer of 0.1 and 0.5 seconds give 0.6 / 0.25 = 2.4, so 2
        // shots are owed and 0.1 stays on the timer.
        int due = X87.Chop(X87.Floor(timePassed / r.Interval));
        if (due != 0)
        {
            r.Timer = (float)(r.Timer - due * (double)r.Interval);
        }

        return due;
    }

    /// <summary>
    /// <c>Handle*BurstStorm</c> (ALLSTORM.C:1644,1633): moves every live piece and retires
    /// those that hit. True while any shot was alive.
    /// </summary>
    public bool Handle(StormRecord r)
    {
        bool alive = false;
        foreach (StormPiece p in r.Pieces)
        {
            if ((p.Flags & StormPiece.Alive) == 0)
            {
                continue;
            }

            // Any piece live at the start of the turn counts as alive, including one retired
            // below.
            alive = true;
            // A piece already flagged Hit on entry is not moved, landed or burst, only retired.
            if ((p.Flags & StormPiece.Hit) == 0)
            {
                Fall(r, p);
                // A shot that has just landed hands on its spell and bursts
                // (ALLSTORM.C:1647).
                if ((p.Flags & StormPiece.Hit) != 0)
                {
                    // The spell is landed before the burst is started.
                    Land(r, p);
                    Burst(r.Kind, p);
                }
            }

            if ((p.Flags & StormPiece.Hit) != 0)
            {
                // Clearing all the flags frees the piece for FreePiece within the same turn.
                p.Flags = 0;
                r.Count -= 1;
            }
        }

        return alive;
    }

    /// <summary>
    /// One rain shot's turn: moved ahead along its way and stopped at the first thing it
    /// meets (ALLSTORM.C:1648,1670,1700,1719).
    /// </summary>
    private void Fall(StormRecord r, StormPiece p)
    {
        // Previous is saved before the move, so every hit test covers the segment just travelled.
        p.Previous = p.Position;
        // Every shot moves along the record's Forward, not its own Direction. Example: a speed of
        // 6000 over 0.05 seconds moves 300 units.
        p.Position = VectorMath.Sum(p.Position, VectorMath.Scale(r.Forward, (float)(p.Speed * (double)_effects.FrameSeconds)));
        Vec3 reached = p.Position;

        // Models are tested before the level geometry (ALLSTORM.C:1656).
        int victim = _seams.ModelHit(null, p.Previous, ref reached, p.Owner, p.Target, 0, out _);
        if (victim != -1)
        {
            // -2 is a hit that names no model, so the target is cleared to -1.
            p.Target = victim == -2 ? -1 : victim;
            p.Flags |= StormPiece.Hit;
            return;
        }

        // Inside a level area only the level geometry can stop the shot; the terrain and the tree
        // walls are not tested.
        if (LevelAreaLookup.AreaOrBoundsAt(_seams.Areas, p.Position) != -1)
        {
            if ((_seams.LevelHit(p.Previous, ref p.Position) & StormPiece.Hit) != 0)
            {
                p.Flags |= StormPiece.Hit;
            }

            return;
        }

        // Out in the open the rain stops on the ground itself, or where the wall and tree
        // baselines claim the air as solid (ALLSTORM.C:1716,1753,1758).
        if (X87.Above(_seams.TerrainBase(p.Position, false).Y, p.Position.Y))
        {
            p.Flags |= StormPiece.Hit;
        }

        // Both tests run even when the terrain has already stopped the shot, and the level test
        // may still move Position.
        if (_seams.TreeWall(p.Position) || (_seams.LevelHit(p.Previous, ref p.Position) & StormPiece.Hit) != 0)
        {
            p.Flags |= StormPiece.Hit;
        }
    }

    /// <summary>
    /// <c>HandleFir/Roc/IceStormHit</c> and <c>HandleLightningStormHit</c>: the spell the
    /// fall owes, handed to the struck point and never again (ALLSTORM.C:1660/1706/1814).
    /// </summary>
    private void Land(StormRecord r, StormPiece p)
    {
        if (p.Spell == -1)
        {
            return;
        }

        // Without authority no spell is handed out, but the piece's spell is still cleared below.
        if (_effects.Authority)
        {
            if (r.Kind == LightningStorm && r.Spell != -1)
            {
                // The lightning's one spell is taken by whichever shot gets there first
                // (ALLSTORM.C:1874/1879).
                _seams.LandSpell(r.Spell, p.Owner, p.Target, r.End);
                // Clearing the record's spell makes every later lightning shot land nothing.
                r.Spell = -1;
            }
            // The other rains land their own per-shot (ALLSTORM.C:1661/1709/1831).
            else if (r.Kind != LightningStorm)
            {
                _seams.LandSpell(p.Spell, p.Owner, p.Target, p.Position);
            }
        }

        // The spell is cleared in every branch, so a shot never lands twice.
        p.Spell = -1;
    }

    /// <summary>
    /// <c>HandleRockStormHit</c> (ALLSTORM.C:1699): where a shot burst, the burst of its
    /// kind is started and the sparks thrown.
    /// </summary>
    private void Burst(int kind, StormPiece p)
    {
        // Kinds not listed throw no burst and no sparks.
        switch (kind)
        {
            case 61:
                Explode(FireBurst, p.Previous);
                _seams.Emit(FireSparks, p.Previous, default);
                break;

            case 62:
                Explode(RockBurst, p.Previous);
                _seams.Emit(StoneSparks, p.Previous, default);
                break;

            case 63:
                Explode(IceBurst, p.Previous);
                EmitterStart ice = StoneSparks;
                ice = ice with { Texture0 = 1 };
                _seams.Emit(ice, p.Previous, default);
                break;

            case 75:
                // The blood and bolt sparks come from where the shot stopped, while the burst
                // itself still starts at Previous.
                _seams.Emit(BloodSparks, p.Position, default);
                Explode(BloodBurst, p.Previous);
                break;

            case 82:
                _seams.Emit(BoltSparks, p.Position, default);
                Explode(BoltBurst, p.Previous);
                break;
        }
    }

    /// <summary>
    /// Starts the burst effect at the point, owned by nobody (ALLSTORM.C:1671,1719,1836).
    /// </summary>
    private void Explode(int kind, Vec3 at)
    {
        // The burst's start and end are the same point.
        _seams.StartEffect(kind, at, at, NoOne, NoOne, NoOne, 0);
    }
}
