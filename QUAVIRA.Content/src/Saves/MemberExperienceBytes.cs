namespace QUAVIRA.Content.Saves;

using System.Buffers.Binary;
using QUAVIRA.Core.Characters;

/// <summary>Where a live party member's experience and advance threshold sit in his record.</summary>
public static class MemberExperienceBytes
{
   /// <summary>Total experience.</summary>
   private const int ExperienceAt = 272;

   /// <summary>Next threshold.</summary>
   private const int NextLevelAt = 276;

   /// <summary>
   /// Writes two little-endian Int32 values at 272..276 and 276..280. A record shorter than 280
   /// bytes throws.
   /// </summary>
   public static void Write(PartyMember member, Span<byte> record)
   {
      BinaryPrimitives.WriteInt32LittleEndian(record[ExperienceAt..], member.Experience);
      BinaryPrimitives.WriteInt32LittleEndian(record[NextLevelAt..], member.NextLevelExperience);
   }
}
