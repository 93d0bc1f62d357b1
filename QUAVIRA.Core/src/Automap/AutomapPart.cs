namespace QUAVIRA.Core.Automap;

/// <summary>One sky square.</summary>
public sealed class AutomapPart
{
    /// <summary>
    /// LevelAutomap relies on this side when it shifts by 7 and masks with 127.
    /// </summary>
    public const int BlockSide = 128;
    /// <summary>
    /// One bit per pixel of a 128 by 128 block: 128 * 128 / 8 = 2048 bytes, 16 bytes per row.
    /// </summary>
    public const int MaskBytes = 2048;
    public const int Markers = 128;

    /// <summary>Marker slots, null when free; saved marker numbers keep their place.</summary>
    public AutomapMarker?[] MarkerSlots { get; } = new AutomapMarker?[Markers];

    public AutomapPart(Vec3 min, Vec3 max, int terrain, int blocksWide, int blocksHigh,
        IReadOnlyList<byte[]> ground)
    {
        Min = min;
        Max = max;
        Terrain = terrain;
        BlocksWide = blocksWide;
        BlocksHigh = blocksHigh;
        Ground = ground;
        // Every pixel starts unexplored. Seen and Explores index Ground and Explored by the same
        // block number, row by row.
        Explored = [.. Enumerable.Range(0, blocksWide * blocksHigh).Select(_ => new byte[MaskBytes])];
    }

    public Vec3 Min { get; private set; }
    public Vec3 Max { get; private set; }
    public int Terrain { get; }
    public int BlocksWide { get; }
    public int BlocksHigh { get; }
    public int Width => BlocksWide * BlockSide;
    public int Height => BlocksHigh * BlockSide;
    public IReadOnlyList<byte[]> Ground { get; }
    public IReadOnlyList<byte[]> Explored { get; }

    /// <summary>Shifts the bounds by the terrain's origin: two fixed skies, none for -1, otherwise the interior's origin.</summary>
    public void Placed(Func<int, Vec3?> interiorOrigin)
    {
        // Bounds are relative until this runs, and each call adds the origin again.
        Vec3? origin = Terrain is -7 ? new Vec3(322560f, -6144f, 105472f)
            : Terrain is -5 ? new Vec3(414720f, -55296f, 154624f)
            : Terrain is -1 ? null
            : interiorOrigin(Terrain);
        if (origin is { } o)
        {
            Min = new Vec3(o.X + Min.X, o.Y + Min.Y, o.Z + Min.Z);
            Max = new Vec3(o.X + Max.X, o.Y + Max.Y, o.Z + Max.Z);
        }
    }

    /// <summary>Whether the point lies inside the bounds.</summary>
    public bool Holds(Vec3 at) => at.X > Min.X && at.X <= Max.X
        && at.Y > Min.Y && at.Y <= Max.Y && at.Z > Min.Z && at.Z <= Max.Z;

    /// <summary>Whether the pixel is both ground and explored.</summary>
    public bool Seen(int x, int y)
    {
        var (block, offset, mask) = Bit(x, y);
        // Unlike Explores, this does not check the pixel, so callers must pass one inside the
        // picture.
        return (Ground[block][offset] & Explored[block][offset] & mask) != 0;
    }

    /// <summary>Whether the pixel has been explored; false outside the picture.</summary>
    public bool Explores(int x, int y)
    {
        if (!ValidPoint(x, y, Width, Height))
            return false;
        var (block, offset, mask) = Bit(x, y);
        return (Explored[block][offset] & mask) != 0;
    }

    /// <summary>Position lies inside the picture.</summary>
    public static bool ValidPoint(int x, int y, int width, int height) => x >= 0 && x < width && y >= 0 && y < height;

    /// <summary>Slot chosen, or -1 (no slot left) / -2 (outside the limits).</summary>
    public int AddMarker(int x, int y, int colour, string text, byte[]? textField = null)
    {
        if (!ValidPoint(x, y, Width, Height))
            return -2;
        // Takes the lowest free slot, so a deleted slot is reused before any later one.
        int slot = Array.IndexOf(MarkerSlots, null);
        if (slot < 0)
            return -1;
        MarkerSlots[slot] = new AutomapMarker(x, y, colour, text) { TextField = textField };
        return slot;
    }

    public void EditMarker(int slot, string text)
    {
        // Slots outside the range or empty are ignored.
        if (slot is >= 0 and < Markers && MarkerSlots[slot] is { } marker)
            MarkerSlots[slot] = marker with { Text = text, TextField = null };
    }

    /// <summary>Moves a marker; positions outside the picture are ignored.</summary>
    public void MoveMarker(int slot, int x, int y)
    {
        if (slot is >= 0 and < Markers && MarkerSlots[slot] is { } marker && ValidPoint(x, y, Width, Height))
            MarkerSlots[slot] = marker with { X = x, Y = y };
    }

    /// <summary>
    /// Slots outside the range are ignored. A deleted slot becomes free for AddMarker.
    /// </summary>
    public void DeleteMarker(int slot)
    {
        if (slot is >= 0 and < Markers)
            MarkerSlots[slot] = null;
    }

    /// <summary>First marker within eight pixels of the point, -1 for none.</summary>
    public int MarkerAt(int x, int y) => Array.FindIndex(MarkerSlots,
        m => m is { } mark && mark.X - 8 < x && mark.X + 8 > x && mark.Y - 8 < y && mark.Y + 8 > y);

    /// <summary>
    /// With BlocksWide 2, pixel (200, 130) is in block 1 + 1 * 2 = 3, at byte 2 * 16 + 72 / 8 = 41,
    /// with mask 128. The leftmost pixel of each byte is the high bit.
    /// </summary>
    private (int Block, int Offset, byte Mask) Bit(int x, int y) =>
        (x / BlockSide + (y / BlockSide * BlocksWide), y % BlockSide * 16 + x % BlockSide / 8,
            (byte)(128 >> (x % 8)));
}
