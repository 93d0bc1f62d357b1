using QUAVIRA.Core;
using QUAVIRA.Core.Encounters;

namespace QUAVIRA.Content.ExeTables;

/// <summary>
/// <c>EncounterTables</c>, read from the executable.
///
/// <list type="bullet">
///   <item>Areas: 40-byte entries until a -1 end mark, read within 64 entries.
///   Each is four integers then six floats, two points.</item>
///   <item>LandTables: 28 types × 6 levels × 3 words.</item>
///   <item>WaterTypes: 40 levels × 4 rows × 3 words.</item>
///   <item>Fauna: 16 levels × 9 words.</item>
/// </list>
/// </summary>
public static class EncounterTablesReader
{
    /// <summary>The land probability tables, 504 consecutive words.</summary>
    private const uint LandTables = 0x5EA67C;

    /// <summary>The 480-word water probability table.</summary>
    private const uint WaterTypes = 0x5E9B64;

    /// <summary>The encounter area list, terminated by a -1 word.</summary>
    private const uint Areas = 0x5E9F24;

    /// <summary>The fauna table for levels 0 through 15, nine 32-bit fields each.</summary>
    private const uint FaunaTable = 0x5E9CE4;
    private const int FaunaLevels = 16;

    private const int LandCount = 28;
    private const int LandRows = 6;
    private const int Tiers = 3;
    private const int WaterRows = 4;
    private const int WaterColumns = 3;
    private const int WaterLevels = 40;

    /// <summary>An area entry: four integers, then two points.</summary>
    private const int AreaBytes = 40;

    /// <summary>The most entries read before the end mark.</summary>
    private const int MostAreas = 64;

    private const int EndOfList = -1;

    /// <summary>The shipped tables.</summary>
    public static EncounterTables Read(ExeImage exe)
    {
        var land = new short[LandCount, LandRows, Tiers];
        // 28 × 6 × 3 words × 2 bytes = 1,008 bytes, read in type, level, tier order to match the
        // array's indices.
        var landReader = exe.ReaderAt(LandTables, LandCount * LandRows * Tiers * 2);
        for (var type = 0; type < LandCount; type++)
        {
            for (var level = 0; level < LandRows; level++)
            {
                for (var creature = 0; creature < Tiers; creature++)
                {
                    land[type, level, creature] = landReader.ReadInt16();
                }
            }
        }

        var water = new short[WaterLevels, WaterRows, WaterColumns];
        // 40 × 4 × 3 = 480 words: 960 bytes.
        var waterReader = exe.ReaderAt(WaterTypes, WaterLevels * WaterRows * WaterColumns * 2);
        for (var level = 0; level < WaterLevels; level++)
        {
            for (var row = 0; row < WaterRows; row++)
            {
                for (var creature = 0; creature < WaterColumns; creature++)
                {
                    water[level, row, creature] = waterReader.ReadInt16();
                }
            }
        }

        return new EncounterTables(land, water, ReadAreas(exe))
        {
            Fauna = ReadFauna(exe),
        };
    }

    /// <summary>The sixteen levels' fauna fields.</summary>
    private static int[,] ReadFauna(ExeImage exe)
    {
        var fauna = new int[FaunaLevels, 9];
        // 16 levels × 9 fields × 4 bytes = 576 bytes.
        var reader = exe.ReaderAt(FaunaTable, FaunaLevels * 9 * 4);
        for (var level = 0; level < FaunaLevels; level++)
        {
            for (var field = 0; field < 9; field++)
            {
                fauna[level, field] = reader.ReadInt32();
            }
        }

        return fauna;
    }

    private static List<EncounterArea> ReadAreas(ExeImage exe)
    {
        var areas = new List<EncounterArea>();
        // 64 × 40 = 2,560 bytes are read up front, so the end mark must lie within them.
        var reader = exe.ReaderAt(Areas, MostAreas * AreaBytes);
        for (var entry = 0; entry < MostAreas; entry++)
        {
            // Only the spoke field marks the end. The rest of that entry is read and discarded.
            var spoke = reader.ReadInt32();
            var area = reader.ReadInt32();
            var table = reader.ReadInt32();
            // Any nonzero word means the entry has a bounding box.
            var hasBox = reader.ReadInt32() != 0;
            // Arguments are evaluated left to right, so the floats fill x, y, z in stored order.
            var min = new Vec3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            var max = new Vec3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            if (spoke == EndOfList)
            {
                return areas;
            }

            areas.Add(new EncounterArea(spoke, area, table, hasBox, min, max));
        }

        // Reached only when none of the 64 entries has a type of -1.
        throw new ContentFormatException(
            $"the encounter areas at 0x{Areas:X} have no end mark within {MostAreas} entries");
    }
}
