/*
 * Reads the teleport place rosters from fixed EXE addresses and packs them into one ObeliskPlaces.
 * There are 13 beam-top points, 10 obelisk boxes, one altar box and one altar-proximity box. A
 * point is three consecutive 4-byte floats, and a box is two points read back to back, 24 bytes.
 */
using QUAVIRA.Core;
using QUAVIRA.Core.Events;

namespace QUAVIRA.Content.ExeTables;

/// <summary>
/// Reads the four teleport rosters from their fixed EXE table addresses.
/// </summary>
public static class ObeliskTablesReader
{
    private const uint Beams = 0x005DAF40;  // 13 × Vec3, 156 B
    private const uint Obelisks = 0x005DAFDC; // 10 × 24 B
    private const uint Altar = 0x005DB0CC;    // 1 × 24 B
    private const uint AltarProximity = 0x005DB0E4; // 1 × 24 B

    /// <summary>Reads all four rosters.</summary>
    public static ObeliskPlaces Read(ExeImage exe)
    {
        // Each point is three 4-byte floats, so 13 points take 13 × 12 = 156 bytes.
        ByteReader beams = exe.ReaderAt(Beams, 13 * 12);
        Vec3[] beamTops = new Vec3[13];
        for (int i = 0; i < 13; i++)
        {
            beamTops[i] = Point(beams);
        }

        ByteReader obelisks = exe.ReaderAt(Obelisks, 10 * 24);
        PlaceBox[] obeliskBoxes = new PlaceBox[10];
        for (int i = 0; i < 10; i++)
        {
            obeliskBoxes[i] = Box(obelisks);
        }

        return new ObeliskPlaces(
            beamTops,
            obeliskBoxes,
            Box(exe.ReaderAt(Altar, 24)),
            Box(exe.ReaderAt(AltarProximity, 24)));
    }

    private static Vec3 Point(ByteReader r) => new(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());

    /// <summary>
    /// C# evaluates arguments left to right, so the first point comes from the lower address.
    /// </summary>
    private static PlaceBox Box(ByteReader r) => new(Point(r), Point(r));
}
