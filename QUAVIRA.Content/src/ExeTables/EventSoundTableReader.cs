using QUAVIRA.Core.Events;

namespace QUAVIRA.Content.ExeTables;

/// <summary>
/// The 540-byte second event-sound record table, read from the executable:
/// 270 little-endian short words indexed by the records
/// <see cref="EventSoundRecords"/> names.
/// </summary>
public static class EventSoundTableReader
{
    private const uint Table = 0x5DB0FC;
    private const int Words = 270;

    /// <summary>Reads all 270 words.</summary>
    public static EventSoundRecords Read(ExeImage exe)
    {
        // 270 words × 2 bytes = 540 bytes. They stay in table order, so record index i is word i.
        var reader = exe.ReaderAt(Table, Words * 2);
        var words = new short[Words];
        for (var i = 0; i < Words; i++)
        {
            words[i] = reader.ReadInt16();
        }

        return new EventSoundRecords(words);
    }
}
