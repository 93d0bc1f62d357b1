/*
 * Copies a party member's inventory, gold and carried load between a live PartyMember and the
 * little-endian bytes of his main record. Items sit in fixed 86-byte slots from offset 664, one
 * slot per entry of member.Items. Gold and load sit in a small block before the items. Read and
 * Write mirror each other field for field, and each item goes through ReadItem or WriteItem on a
 * slice of exactly one slot.
 */
namespace QUAVIRA.Content.Saves;

using System.Buffers.Binary;
using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Fight;

/// <summary>A party member main record's inventory items, gold and load word.</summary>
public static class MemberItemBytes
{
   /// <summary>The first item.</summary>
   private const int ItemsAt = 664;

   /// <summary>An item's stride.</summary>
   private const int ItemBytes = 86;

   /// <summary>Gold sits at bytes 264..268.</summary>
   private const int GoldAt = 264;

   /// <summary>The carried load word - bytes 252..254.</summary>
   private const int LoadAt = 252;

   /// <summary>Whether a record is long enough to hold the items, gold and load word.</summary>
   public static bool Holds(int recordLength) =>
      recordLength >= 7372;

   /// <summary>
   /// Slice throws if a slot runs past the record's end, so a record should pass Holds first;
   /// member.Items must already hold one InventoryItem per slot, because each item is filled in
   /// place.
   /// </summary>
   public static void Read(ReadOnlySpan<byte> record, PartyMember member)
   {
      for (var slot = 0; slot < member.Items.Length; slot++)
      {
         // Slot offsets step by the stride: slot 2 starts at 664 + 86 * 2 = 836.
         ReadItem(record.Slice(ItemsAt + ItemBytes * slot, ItemBytes), member.Items[slot]);
      }
      member.Gold = BinaryPrimitives.ReadInt32LittleEndian(record[GoldAt..]);
      member.Carried = BinaryPrimitives.ReadInt16LittleEndian(record[LoadAt..]);
   }

   /// <summary>
   /// Only the item slots and the gold and load bytes are written, so the rest of an existing
   /// record is kept.
   /// </summary>
   public static void Write(PartyMember member, Span<byte> record)
   {
      for (var slot = 0; slot < member.Items.Length; slot++)
      {
         WriteItem(member.Items[slot], record.Slice(ItemsAt + ItemBytes * slot, ItemBytes));
      }
      // Gold at bytes 264..268 and the carried load word at 252.
      BinaryPrimitives.WriteInt32LittleEndian(record[GoldAt..], member.Gold);
      BinaryPrimitives.WriteInt16LittleEndian(record[LoadAt..], member.Carried);
   }

   /// <summary>
   /// Offsets are relative to the slot; the fields run back to back and end at byte 86, the stride.
   /// </summary>
   private static void ReadItem(ReadOnlySpan<byte> from, InventoryItem to)
   {
      to.Id = BinaryPrimitives.ReadInt16LittleEndian(from);
      to.Condition = BinaryPrimitives.ReadInt16LittleEndian(from[2..]);
      to.Flags = from[4];
      to.FlagsHigh = from[5];
      to.Charges = BinaryPrimitives.ReadInt32LittleEndian(from[6..]);
      // Name is the raw bytes 10..32; to.Name must hold at least 22 bytes or CopyTo throws.
      from.Slice(10, 22).CopyTo(to.Name);
      to.Spell = BinaryPrimitives.ReadInt16LittleEndian(from[32..]);
      // Damage is three 32-bit words at 34, 38 and 42, the same Count, Sides and Bonus that
      // WriteItem stores.
      to.Damage = new Dice(
         BinaryPrimitives.ReadInt32LittleEndian(from[34..]),
         BinaryPrimitives.ReadInt32LittleEndian(from[38..]),
         BinaryPrimitives.ReadInt32LittleEndian(from[42..]));
      to.Parry = BinaryPrimitives.ReadInt16LittleEndian(from[46..]);
      to.Guard = BinaryPrimitives.ReadInt16LittleEndian(from[48..]);
      from.Slice(50, 16).CopyTo(to.Resistances);
      to.Heft = BinaryPrimitives.ReadInt16LittleEndian(from[66..]);
      to.HitBonus = BinaryPrimitives.ReadInt16LittleEndian(from[68..]);
      to.Penalty = BinaryPrimitives.ReadInt16LittleEndian(from[70..]);
      to.ArmorClass = BinaryPrimitives.ReadInt16LittleEndian(from[72..]);
      to.Regeneration = BinaryPrimitives.ReadInt16LittleEndian(from[74..]);
      to.Toughness = BinaryPrimitives.ReadInt16LittleEndian(from[76..]);
      from.Slice(78, 8).CopyTo(to.Tail);
   }

   /// <summary>
   /// Stores the layout ReadItem reads, so reading an item and writing it back gives the same slot
   /// bytes while Name, Resistances and Tail keep the lengths they were read with.
   /// </summary>
   private static void WriteItem(InventoryItem from, Span<byte> to)
   {
      BinaryPrimitives.WriteInt16LittleEndian(to, from.Id);
      BinaryPrimitives.WriteInt16LittleEndian(to[2..], from.Condition);
      to[4] = from.Flags;
      to[5] = from.FlagsHigh;
      BinaryPrimitives.WriteInt32LittleEndian(to[6..], from.Charges);
      from.Name.CopyTo(to[10..]);
      BinaryPrimitives.WriteInt16LittleEndian(to[32..], from.Spell);
      BinaryPrimitives.WriteInt32LittleEndian(to[34..], from.Damage.Count);
      BinaryPrimitives.WriteInt32LittleEndian(to[38..], from.Damage.Sides);
      BinaryPrimitives.WriteInt32LittleEndian(to[42..], from.Damage.Bonus);
      BinaryPrimitives.WriteInt16LittleEndian(to[46..], from.Parry);
      BinaryPrimitives.WriteInt16LittleEndian(to[48..], from.Guard);
      from.Resistances.CopyTo(to[50..]);
      BinaryPrimitives.WriteInt16LittleEndian(to[66..], from.Heft);
      BinaryPrimitives.WriteInt16LittleEndian(to[68..], from.HitBonus);
      BinaryPrimitives.WriteInt16LittleEndian(to[70..], from.Penalty);
      BinaryPrimitives.WriteInt16LittleEndian(to[72..], from.ArmorClass);
      BinaryPrimitives.WriteInt16LittleEndian(to[74..], from.Regeneration);
      BinaryPrimitives.WriteInt16LittleEndian(to[76..], from.Toughness);
      from.Tail.CopyTo(to[78..]);
   }
}
