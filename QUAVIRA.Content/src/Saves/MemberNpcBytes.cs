namespace QUAVIRA.Content.Saves;

using System.Buffers.Binary;
using QUAVIRA.Core.Characters;

/// <summary>A party member main record's NPC schedule state: attitudes towards other figures at 7654 and the schedule's registers at 7848.</summary>
public static class MemberNpcBytes
{
   /// <summary>The attitude bytes.</summary>
   private const int AttitudesAt = 7654;

   /// <summary>The schedule register words.</summary>
   private const int RegistersAt = 7848;

   /// <summary>Whether a record is long enough to hold the NPC state, which ends at 8616.</summary>
   public static bool Holds(int recordLength) =>
      recordLength >= 8616;

   /// <summary>
   /// Attitudes needs at least 160 elements and NpcRegisters at least 192. The registers end at
   /// 7848 + 192 × 4 = 8616, which is Holds' bound.
   /// </summary>
   public static void Read(ReadOnlySpan<byte> record, PartyMember member)
   {
      for (var index = 0; index < 160; index++)
      {
         // A byte of 200 reads as -56. Write's unchecked cast stores it back as 200, so values
         // round-trip.
         member.Attitudes[index] = (sbyte)record[AttitudesAt + index];
      }

      for (var index = 0; index < 192; index++)
      {
         member.NpcRegisters[index] = BinaryPrimitives.ReadUInt32LittleEndian(record[(RegistersAt + 4 * index)..]);
      }
   }

   public static void Write(PartyMember member, Span<byte> record)
   {
      for (var index = 0; index < 160; index++)
      {
         record[AttitudesAt + index] = unchecked((byte)member.Attitudes[index]);
      }

      for (var index = 0; index < 192; index++)
      {
         BinaryPrimitives.WriteUInt32LittleEndian(record[(RegistersAt + 4 * index)..], member.NpcRegisters[index]);
      }
   }
}
