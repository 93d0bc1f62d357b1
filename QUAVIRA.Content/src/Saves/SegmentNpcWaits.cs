/*
 * Converts the NPC scheduler's block of 16 timed waits, 18 bytes each, to and from WaitEntry
 * values, in the host byte order that BitConverter uses.
 */
namespace QUAVIRA.Content.Saves;

using QUAVIRA.Core.Scripts;

/// <summary>The NPC scheduler's timed waits, 16 entries of 18 bytes.</summary>
public static class SegmentNpcWaits
{
   private const int Entries = 16;
   private const int EntryBytes = 18;

   public static WaitEntry[] Of(byte[] bytes) =>
      Enumerable.Range(0, Entries).Select(i =>
      {
         // A null array, or one whose length is anything but 288, gives 16 default entries and no
         // partial read.
         if (bytes != null && bytes.Length == Entries * EntryBytes) { var b = bytes; return new WaitEntry(BitConverter.ToInt16(b, i * EntryBytes), BitConverter.ToInt16(b, i * EntryBytes + 2), BitConverter.ToInt16(b, i * EntryBytes + 4), BitConverter.ToInt32(b, i * EntryBytes + 6), BitConverter.ToInt32(b, i * EntryBytes + 10), BitConverter.ToInt32(b, i * EntryBytes + 14)); }
         return default;
      })
      .ToArray();

   public static byte[] Bytes(IReadOnlyList<WaitEntry> entries)
   {
      // The new array starts zeroed, so slots with no entry stay zero, and entries past the
      // sixteenth are dropped.
      var bytes = new byte[Entries * EntryBytes];
      for (var i = 0; i < Entries && i < entries.Count; i++)
      {
         var entry = entries[i];
         var slot = bytes.AsSpan(i * EntryBytes);
         // These offsets match the ones Of reads from.
         BitConverter.TryWriteBytes(slot, entry.Member);
         BitConverter.TryWriteBytes(slot[2..], entry.Kind);
         BitConverter.TryWriteBytes(slot[4..], entry.Resume);
         BitConverter.TryWriteBytes(slot[6..], entry.MsLeft);
         BitConverter.TryWriteBytes(slot[10..], entry.Word10);
         BitConverter.TryWriteBytes(slot[14..], entry.Word14);
      }

      return bytes;
   }
}
