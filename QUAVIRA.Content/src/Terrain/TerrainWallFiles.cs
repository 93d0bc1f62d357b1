namespace QUAVIRA.Content.Terrain;

/// <summary>
/// A place's tree and castle wall sets carry fixed file names. The palm spoke's
/// trees use the <c>plm</c> files where every other spoke uses the <c>for</c> ones;
/// the castle files are shared.
/// </summary>
public static class TerrainWallFiles
{
    /// <summary>The first of a place's tree walls.</summary>
    public const int FirstTreeWall = 0;

    /// <summary>The tree set's canopy; the four slots before it are its walls.</summary>
    public const int TreeCanopy = 4;

    /// <summary>A castle set's wall.</summary>
    public const int CastleWall = 5;

    /// <summary>A castle set's canopy.</summary>
    public const int CastleCanopy = 6;

    /// <summary>The slots in a place's wall set.</summary>
    public const int Count = 7;

    /// <summary>
    /// Only this spoke switches the tree files to the plm kit.
    /// </summary>
    private const int PalmSpoke = 11;

    /// <summary>The wall set's picture file for a zone and a slot of that set.</summary>
    public static string Picture(int spoke, int slot)
    {
        // The kit changes only the tree slots; the castle slots and their palette are the same for
        // every spoke.
        string kit = spoke == PalmSpoke ? "plm" : "for";
        // Slots 0..3 are walls and slot 4 the canopy, so spoke 11 slot 2 gives
        // tiles/forest/plmwal02.bmp. In Palette, slots 0..4 share one tree palette per kit.
        return slot switch
        {
            >= 0 and < FirstTreeWall + TreeCanopy => $"tiles/forest/{kit}wal{slot:00}.bmp",
            FirstTreeWall + TreeCanopy => "tiles/forest/" + kit + "can00.bmp",
            CastleWall => "tiles/forest/caswal00.bmp",
            CastleCanopy => "tiles/forest/cascan00.bmp",
            _ => throw new ArgumentOutOfRangeException(nameof(slot), slot, "a wall slot is 0..6"),
        };
    }

    /// <summary>The wall set's palette file for a zone and a slot of that set.</summary>
    public static string Palette(int spoke, int slot) =>
        slot switch
        {
            >= 0 and < CastleWall => spoke == PalmSpoke ? "tiles/forest/plmwal.p16" : "tiles/forest/forwal.p16",
            CastleWall or CastleCanopy => "tiles/forest/caswal.p16",
            _ => throw new ArgumentOutOfRangeException(nameof(slot), slot, "a wall slot is 0..6"),
        };
}
