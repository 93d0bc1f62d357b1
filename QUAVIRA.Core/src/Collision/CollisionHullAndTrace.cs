namespace QUAVIRA.Core.Collision;

/// <summary>The hulls a model moves through: the point hull, the two walking sizes and the
/// move padding.</summary>
public sealed record ClipHullSizes(HullBox PointHull, HullBox StandingHull, HullBox TallHull, HullBox MovePadding)
{
    /// <summary>The hull for <paramref name="hull"/>: 0 the point hull, 1 standing, 2 tall.</summary>
    public HullBox this[int hull] => hull switch
    {
        0 => PointHull,
        1 => StandingHull,
        2 => TallHull,
        _ => throw new ArgumentOutOfRangeException(nameof(hull), hull,
            "the hull tables hold 0 to 2"),
    };
}

/// <summary>One piece a <see cref="SegmentTrace"/> split a move into, carrying the planes it
/// begins and ends on.</summary>
public readonly record struct SegmentPiece(Vec3 Start, Vec3 End, int StartPlane, int EndPlane);

/// <summary>The pieces a <see cref="HullQueries.StopAtCollision"/> walk split a move into and
/// the plane it ran out on; reused between walks.</summary>
public sealed class SegmentTrace
{
    /// <summary>
    /// Starts with room for 64 pieces. AddPair doubles the array when a pair will not fit, so a
    /// trace reused between walks only ever grows.
    /// </summary>
    private SegmentPiece[] _pieces = new SegmentPiece[64];

    /// <summary>Whether the walk reached a solid region.</summary>
    public bool Hit { get; internal set; }

    /// <summary>The plane the walk ran out on, or -1.</summary>
    public int HitPlane { get; internal set; }

    /// <summary>The number of split pieces recorded; two per plane crossing.</summary>
    public int PieceCount { get; private set; }

    /// <summary>The recorded pieces.</summary>
    public ReadOnlySpan<SegmentPiece> Pieces => _pieces.AsSpan(0, PieceCount);

    internal void Reset()
    {
        Hit = false;
        // -1 means no plane was recorded. StopAtCollision treats a negative plane as no stop even
        // when Hit is set.
        HitPlane = -1;
        PieceCount = 0;
    }

    internal void AddPair(SegmentPiece first, SegmentPiece second)
    {
        // Pieces are always written in pairs, so there must be room for two. For example, 63
        // recorded pieces grow 64 to 128.
        if (PieceCount + 2 > _pieces.Length)
        {
            Array.Resize(ref _pieces, _pieces.Length * 2);
        }

        _pieces[PieceCount] = first;
        _pieces[PieceCount + 1] = second;
        PieceCount += 2;
    }
}
