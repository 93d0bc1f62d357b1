using System.Collections.Immutable;

namespace QUAVIRA.Content.ExeTables;

/// <summary>What each mining group places: per group id, six item words each paired with the
/// chance that the row places it.</summary>
/// <param name="Items">The executable's table: sixteen rows of six item word-pairs.</param>
public sealed record MineGroupTable(IReadOnlyList<IReadOnlyList<(short Item, short Chance)>> Items)
{
    /// <summary>The executable's sixteen group rows.</summary>
    public const int Count = 16;

    /// <summary>Six item words each.</summary>
    public const int ItemsPerGroup = 6;

    /// <summary>Sixteen empty rows, for an image none is decoded for.</summary>
    public static MineGroupTable None { get; } =
        new([.. Enumerable.Range(0, Count).Select(_ => (IReadOnlyList<(short, short)>)Array.Empty<(short, short)>())]);
}
