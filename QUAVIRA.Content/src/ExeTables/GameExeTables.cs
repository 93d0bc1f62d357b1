using System.Collections.Immutable;
using QUAVIRA.Core.Collision;

namespace QUAVIRA.Content.ExeTables;

/// <summary>
/// The tables the loader reads out of the game executable rather than out of the game's files.
/// </summary>
public sealed record GameExeTables(
    IReadOnlyList<SpellRecord> Spells,
    ModelNameTables Models,
    ClipHullSizes ClipHulls,
    IReadOnlyList<DungeonPlacement> DungeonPlacements)
{
    /// <summary>
    /// What each mining group places — empty except for an executable whose table is decoded
    /// (only the GOG build's is).
    /// </summary>
    public MineGroupTable MineGroups { get; init; } = MineGroupTable.None;

    /// <summary>Reads all the tables from the embedded executable.</summary>
    /// <exception cref="ContentFormatException">Any input is not the supported executable.</exception>
    public static GameExeTables Read(ReadOnlyMemory<byte> exeFile)
    {
        // The image is opened and hash-checked once and shared by every reader, so no table is
        // read from an unchecked file.
        var exe = ExeImage.Open(exeFile);
        // MineGroups is set through init because it is not a constructor parameter. Left unset it
        // stays None.
        return new GameExeTables(
            Spells: SpellTableReader.Read(exe),
            Models: ModelNameTablesReader.Read(exe),
            ClipHulls: ClipHullSizesReader.Read(exe),
            DungeonPlacements: DungeonPlacementReader.Read(exe)) { MineGroups = MineGroupTableReader.Read(exe) };
    }
}
