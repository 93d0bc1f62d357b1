namespace QUAVIRA.Core.SpellAnimation;

/// <summary>
/// One shot of a spell storm, ported from <c>STRM_PIECE</c> (DEFS.H:3538): its spell, owner
/// and target, where it is and was, and how it moves.
/// </summary>
public sealed class StormPiece
{
    public int Spell;
    public int Owner;
    public int Target;
    public Vec3 Previous;
    public Vec3 Position;
    public float Speed;
    public int Flags;
    public int Frame;
    public Vec3 Direction;
    public float Life;

    /// <summary>
    /// A shot in use.
    /// </summary>
    public const int Alive = 1;

    /// <summary>
    /// A shot that met its target or its ground: throws its spell and falls away.
    /// </summary>
    public const int Hit = 4;

    /// <summary>
    /// A shot that is fading out.
    /// </summary>
    public const int Fading = 8;

    /// <summary>
    /// The shot went under the water surface.
    /// </summary>
    public const int InWater = 16;

    /// <summary>
    /// The piece's size, kept in the X component of <see cref="Previous"/>.
    /// </summary>
    public float Size
    {
        // Size and Previous.X share storage. Setting Size moves Previous, and any move that writes
        // Previous overwrites Size.
        get => Previous.X;
        set => Previous = Previous with { X = value };
    }

    /// <summary>
    /// <c>ZeroStormPieceData</c> (ALLSTORM.C:255).
    /// </summary>
    public void Clear()
    {
        // Flags 0 frees the piece for FreePiece.
        Spell = Owner = Target = Flags = this.Frame = 0;
        Direction = new Vec3(0f, 0f, 0f);
        Position = new Vec3(0f, 0f, 0f);
        Previous = new Vec3(0f, 0f, 0f);
        Speed = Life = 0f;
    }
}

/// <summary>
/// One spell storm, ported from <c>STRM_REC</c> (DEFS.H:3551): its shots, the matrix they
/// are swept along, the ends of where they are carried, and what kind of storm it is.
/// </summary>
public sealed class StormRecord
{
    /// <summary>
    /// The most shots a record keeps, the first of them being the head one.
    /// </summary>
    public const int PieceCount = 32;

    /// <summary>
    /// The 32 pieces are made once with the record and only cleared in place afterwards, so
    /// references to them stay valid.
    /// </summary>
    public StormPiece[] Pieces { get; } = Enumerable.Range(0, PieceCount).Select(_ => new StormPiece()).ToArray();

    public int Owner;
    public int Target;
    public int Spell;
    public int Count;
    public float Timer;
    public Vec3 Side;
    public Vec3 Up;
    public Vec3 Forward;

    /// <summary>
    /// Where the shot is flung from.
    /// </summary>
    public Vec3 Start;

    /// <summary>
    /// Where the strike goes in.
    /// </summary>
    public Vec3 End;

    public float Interval;
    public float LeastSpeed;
    public float Speed;
    public float Spread;
    public float Duration;
    public float Age;
    public float CloudAge;
    public int Kind;
    public int InUse;

    /// <summary>
    /// The record's kind as a word, as it was handed in when the storm was started.
    /// </summary>
    public short KindWord;

    /// <summary>
    /// The record's own clock between the frames of its drawing (ALLSTORM.C:3419).
    /// </summary>
    public float FrameTimer;

    /// <summary>
    /// What the record was started attached to; for a cloud, how many clouds went with it.
    /// </summary>
    public int Attach;

    /// <summary>
    /// The record's moving origin (ALLSTORM.C:2343).
    /// </summary>
    public Vec3 Across;

    /// <summary>
    /// <c>Handle*BreathStormNew</c> reaching the line the other way back (ALLSTORM.C:1363).
    /// </summary>
    public int SweepBack;

    /// <summary>
    /// The breath's own frame clock (DEFS.H:3599).
    /// </summary>
    public float Sweep;

    /// <summary>
    /// The clock the bunching of the burst is read off (ALLSTORM.C:3942).
    /// </summary>
    public float Age2;

    /// <summary>
    /// <c>Handle*BreathStormNew</c> reaching home (ALLSTORM.C:1392).
    /// </summary>
    public int Arrived;

    /// <summary>
    /// The moving origin under its source's name (ALLSTORM.C:3008,3231,3538).
    /// </summary>
    public Vec3 Centre
    {
        // Centre and Across are one field; writing either one changes both.
        get => Across;
        set => Across = value;
    }

    /// <summary>
    /// <c>ZeroStormData</c> (ALLSTORM.C:293): every shot, the matrix, and all.
    /// </summary>
    public void Clear()
    {
        // InUse 0 is what lets FreeRecord hand the record out again.
        Owner = Target = Spell = Count = Kind = InUse = Attach = SweepBack = Arrived = 0;
        KindWord = 0;
        Timer = Interval = LeastSpeed = Speed = Spread = Duration = Age = CloudAge = FrameTimer = Sweep = Age2 = 0f;
        Side = Up = Forward = new Vec3(0f, 0f, 0f);
        Start = End = Across = default;
        ClearPieces();
    }

    /// <summary>
    /// The lowest shot from <paramref name="first"/> that is not being used, or null
    /// (ALLSTORM.C:273,429,535,1649).
    /// </summary>
    public StormPiece? FreePiece(int first)
    {
        // A first at or past PieceCount gives null; a negative one goes outside the array's
        // bounds.
        for (int i = first; i < PieceCount; i++)
        {
            // Only the Alive bit counts, so a piece flagged Hit but still Alive is taken as in
            // use.
            if ((Pieces[i].Flags & StormPiece.Alive) == 0)
            {
                return Pieces[i];
            }
        }

        return null;
    }

    /// <summary>
    /// <c>ZeroStormPieceData</c> over the whole record (ALLSTORM.C:255/283/823).
    /// </summary>
    public void ClearPieces()
    {
        foreach (StormPiece p in Pieces)
        {
            p.Clear();
        }
    }
}
