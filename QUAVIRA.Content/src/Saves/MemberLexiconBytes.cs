namespace QUAVIRA.Content.Saves;

using System.Buffers.Binary;
using QUAVIRA.Core.Characters;

/// <summary>A party member main record's readable-word lexicon: a count at 8616 and up to seven hundred and twenty words at 8620.</summary>
public static class MemberLexiconBytes
{
   /// <summary>The word count.</summary>
   private const int CountAt = 8616;

   /// <summary>The seven hundred and twenty words.</summary>
   private const int WordsAt = 8620;

   /// <summary>Whether a record is long enough to carry the lexicon - the window at 8620 plus the 1440-byte table reaches 10060.</summary>
   public static bool Holds(int recordLength) =>
      recordLength >= 10060;

   /// <summary>
   /// Clearing first makes a read replace the list. The count is capped at 720, and a zero or
   /// negative count gives no words.
   /// </summary>
   public static void Read(ReadOnlySpan<byte> record, PartyMember member)
   {
      member.Words.Clear();
      var count = BinaryPrimitives.ReadInt32LittleEndian(record[CountAt..]);
      var readable = Math.Min(720, count);
      for (var index = 0; index < readable; index++)
      {
         member.Words.Add(BinaryPrimitives.ReadInt16LittleEndian(record[(WordsAt + 2 * index)..]));
      }
   }

   /// <summary>
   /// Holds' 10060 is 8620 + 720 × 2.
   /// </summary>
   public static void Write(PartyMember member, Span<byte> record)
   {
      // The full Count is stored even when it tops 720, but only 720 words are written. Slots past
      // Count keep whatever record already held.
      BinaryPrimitives.WriteInt32LittleEndian(record[CountAt..], member.Words.Count);
      var readable = Math.Min(720, member.Words.Count);
      for (var index = 0; index < readable; index++)
      {
         BinaryPrimitives.WriteInt16LittleEndian(record[(WordsAt + 2 * index)..], member.Words[index]);
      }
   }
}
