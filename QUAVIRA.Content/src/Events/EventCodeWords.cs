namespace QUAVIRA.Content.Events;

/// <summary>
/// Helpers for the little file format of <c>EVENTS.COD</c>, a byte file read as a
/// word array.
/// </summary>
/// <remarks>
/// An event is a run of these words; executing it interprets the words one at a
/// time.
/// </remarks>
public static class EventCodeWords
{
    /// <summary>The position of the trigger queue in the record.</summary>
    private const int TriggerQueueWords = 176;

    /// <summary>Splits the file into its words; an odd trailing byte keeps its value.</summary>
    public static ushort[] Read(ReadOnlyMemory<byte> file)
    {
        var B = new ByteReader(file, "EVENTS.COD");
        // Rounds up, so a 5-byte file gives 3 words, with the fifth byte as the low byte of the
        // last word.
        var W = new ushort[(file.Length + 1) / 2];
        for (int I = 0; I < file.Length / 2; I++) W[I] = B.ReadUInt16();
        if (file.Length % 2 != 0) W[^1] = B.ReadByte();
        return W;
    }

    /// <summary>
    /// The trigger queue's head and tail, read at its fixed position in the record.
    /// </summary>
    public static (int Head, int Tail) TriggerQueue(ReadOnlyMemory<byte> record)
    {
        var B = new ByteReader(record, "trigger record");
        B.Seek(TriggerQueueWords);
        // The head is read before the tail, each as an int32.
        return (B.ReadInt32(), B.ReadInt32());
    }
}
