namespace QUAVIRA.Content.ExeTables;

/// <summary>
/// The crate effect chances, read from the executable rather than
/// transcribed: pairs of effect and chance.
/// </summary>
public static class CrateEffectTableReader
{
    /// <summary>The table's entries.</summary>
    public const int Entries = 128;

    /// <summary>The crate effect table's address.</summary>
    private const uint Table = 0x5D9330;

    /// <summary>
    /// Reads the table's effect and chance pairs in order.
    /// </summary>
    public static (short Effect, short Chance)[] Read(ExeImage exe)
    {
        // 128 pairs of two 16-bit words, 4 bytes each: 512 bytes.
        var reader = exe.ReaderAt(Table, Entries * 4);
        var entries = new (short, short)[Entries];
        for (var i = 0; i < Entries; i++)
        {
            // Tuple elements are evaluated left to right, so the effect word is read before the
            // chance word.
            entries[i] = (reader.ReadInt16(), reader.ReadInt16());
        }

        return entries;
    }
}
