using QUAVIRA.Core.Items;
using CoreTreasureEntry = QUAVIRA.Core.Items.TreasureEntry;

namespace QUAVIRA.Content.Records;

/// <summary>
/// The parsed treasure tables, adapted to the engine-side DTOs the port validates against. The
/// file access stays here; the types are <c>WW.Core</c>'s, so the port's validation helper
/// imposes no <c>WW.Content</c> dependency.
/// </summary>
public static class TreasureTables
{
    /// <summary>
    /// The per-class treasure tables (<c>D6TREASR.DAT</c>), mapped to <c>WW.Core</c> DTOs with
    /// <c>chance</c> in percent and the values in order. Index 0 is the unused record 0.
    /// A convenience wrapper over <see cref="TreasureDatabase.Parse"/> and <c>TreasureRecord.Entries</c>.
    /// </summary>
    /// <param name="file">The whole <c>D6TREASR.DAT</c> file contents.</param>
    public static IReadOnlyList<IReadOnlyList<CoreTreasureEntry>> Records(ReadOnlyMemory<byte> file)
    {
        RecordTable<TreasureRecord> records = TreasureDatabase.Parse(file);
        // Sized one past the record count so record id lands at index id, matching the table's
        // 1-based lookup.
        var result = new IReadOnlyList<CoreTreasureEntry>[records.Records.Count + 1];
        for (int id = 1; id <= records.Records.Count; id++)
            result[id] = records[id].Entries.Select(e =>
            {
                // ToArray below builds each entry list immediately rather than leaving a deferred
                // query over the parsed table.
                var converted = new CoreTreasureEntry
                {
                    Kind = (short)e.Kind,
                    Chance = e.ChancePercent,
                    ChanceFirst = e.PercentA,
                    ChanceSecond = e.PercentB,
                };
                // The three values keep their file order A, B, C in slots 0 to 2.
                converted.Values[0] = e.ValueA;
                converted.Values[1] = e.ValueB;
                converted.Values[2] = e.ValueC;
                return converted;
            }).ToArray();
        return result;
    }

    /// <summary>
    /// The treasure-list slot-range table (<c>D6TRLIST.DAT</c>), mapped to the headless
    /// <see cref="TreasureList"/> shape: the <c>First</c>/<c>Last</c> pairs of
    /// <see cref="TreasureListRecord.Ranges"/>. Index 0 is the empty list. A convenience wrapper
    /// over <see cref="TreasureListDatabase.Parse"/>.
    /// </summary>
    /// <param name="file">The whole <c>D6TRLIST.DAT</c> file contents.</param>
    public static IReadOnlyList<TreasureList> Lists(ReadOnlyMemory<byte> file)
    {
        RecordTable<TreasureListRecord> records = TreasureListDatabase.Parse(file);
        var result = new TreasureList[records.Records.Count + 1];
        // Index 0 holds ten all-zero First and Last values, so list 0 has the same slot count as a
        // parsed record.
        result[0] = new TreasureList(new short[10], new short[10]);
        for (int id = 1; id <= records.Records.Count; id++)
        {
            IReadOnlyList<ItemRange> ranges = records[id].Ranges;
            // First and Last become two parallel arrays; index r of each forms slot r's range.
            result[id] = new TreasureList(
                ranges.Select(r => r.First).ToArray(),
                ranges.Select(r => r.Last).ToArray());
        }
        return result;
    }
}
