namespace QUAVIRA.Content.Journal;

/// <summary>The journal's fixed-slot byte backing: each slot is one
/// fixed-size record, read and written as a byte-for-byte image of its
/// C structure.</summary>
public interface IJournalStore
{
    /// <summary>The record currently in <paramref name="slot"/>; slots never
    /// written read back as all zeros.</summary>
    byte[] Read(int slot);

    /// <summary>Replaces the record in <paramref name="slot"/> with
    /// <paramref name="bytes"/> (exactly the slot's record size).</summary>
    void Write(int slot, byte[] bytes);
}
