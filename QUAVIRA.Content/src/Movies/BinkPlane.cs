namespace QUAVIRA.Content.Movies;

/// <summary>One of a frame's planes: its size, and its samples over a stride and rows rounded up to sixteen</summary>
public sealed class BinkPlane
{
    /// <summary>
    /// Both dimensions round up to sixteen. A 100 × 75 plane gets stride 112, 80 rows and 8,960
    /// samples.
    /// </summary>
    internal BinkPlane(int width, int height) => (Width, Height, Stride, Samples) =
        (width, height, (width + 15) & ~15, new byte[((width + 15) & ~15) * ((height + 15) & ~15)]);

    /// <summary>The width the movie says — a movie's planes can be fractions of a block short of their strides'</summary>
    public int Width { get; }
    /// <summary>The height the movie says</summary>
    public int Height { get; }
    /// <summary>The distance between one row's start and the one below it</summary>
    public int Stride { get; }
    /// <summary>The samples, one byte a sample, rows <see cref="Stride"/> apart</summary>
    public byte[] Samples { get; private set; }                     // swapped as a whole with another plane's

    /// <summary>
    /// Whole 8-sample blocks always fit inside the sixteen-rounded stride and rows. At 100 wide
    /// that is 13 blocks, or 104 samples.
    /// </summary>
    internal int BlocksWide => (Width + 7) / 8;
    internal int BlocksHigh => (Height + 7) / 8;

    /// <summary>
    /// This swaps arrays rather than copying samples, so a reference taken from Samples earlier
    /// keeps the old array.
    /// </summary>
    internal void SwapWith(BinkPlane other) => (Samples, other.Samples) = (other.Samples, Samples);
}
