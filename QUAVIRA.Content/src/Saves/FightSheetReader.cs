using System;
using System.Linq;
using QUAVIRA.Core.Fight;

namespace QUAVIRA.Content.Saves;

/// <summary>Reads the fight-related sheet of a party member out of a character record.</summary>
public static class FightSheetReader
{
  // Resistances: 16 words.
  private const int ResistancesAt = 78;

  /// <summary>
  /// Sixteen 2-byte words, so the resistances span offsets 78 through 109.
  /// </summary>
  private const int ResistanceCount = 16;

  // Condition words.
  private const int HitPointsAt = 246;

  private const int WillpowerAt = 240;

  private const int FatigueLimitAt = 258;

  private const int LifeStateAt = 412;

  // Afflictions: 16 32-bit values.
  private const int AfflictionsAt = 416;

  /// <summary>
  /// Sixteen 4-byte values, so the afflictions span offsets 416 through 479.
  /// </summary>
  private const int AfflictionCount = 16;

  /// <summary>
  /// 578 + 86 = 664, so this slot sits directly ahead of the first regular item slot, at the same
  /// spacing.
  /// </summary>
  private const int BeforeItemsAt = 578;

  // Item slots, 86 bytes apart.
  private const int ItemsAt = 664;       // first item slot

  /// <summary>
  /// Slot i starts at 664 + 86 * i, so slot 2 starts at 836. ReadItem's last field is the word at
  /// +76, ending at +78 inside the slot.
  /// </summary>
  private const int ItemBytes = 86;      // spacing of item slots on disk

  // The 5 turn words.
  private const int ReadyAt = 7372;

  /// <summary>
  /// These four counters are consecutive 32-bit values covering offsets 10116 through 10131.
  /// </summary>
  private const int FinalBlowsAt = 10116;

  private const int NpcKillsAt = 10120;

  private const int MemberKillsAt = 10124;

  private const int AssistsAt = 10128;

  private const int CountFlagsAt = 10180;

  private const int KillsAt = 10220;

  // History flags.
  private const int DeedFlagsAt = 10076;

  /// <summary>
  /// This byte lies inside the word read at 10076 for DeedFlags, and that read keeps only the
  /// word's low byte after the cast.
  /// </summary>
  private const int SpellDeedFlagsAt = 10077;

  private const int SpecialDeedFlagsAt = 10080;

  // The creature word block.
  private const int MaxHitPointsAt = 248;

  private const int FatigueAt = 260;

  private const int AccuracyAt = 284;

  private const int DefenseAt = 288;

  private const int ArmorClassAt = 290;

  private const int ShieldValueAt = 292;

  private const int ActionTimeAt = 300;

  /// <summary>Parses the fight sheet of a party member from the raw bytes of its character record; all offsets are absolute within the record.</summary>
  public static SavedFightSheet Parse(ReadOnlyMemory<byte> record)
  {
    // Every helper seeks to an absolute offset before reading, so reads can come in any order and
    // can repeat, as the hit points word does.
    var r = new ByteReader(record, "character record");

    short ReadShort(int at)
    {
      r.Seek(at);
      return r.ReadInt16();
    }

    byte ReadByte(int at)
    {
      r.Seek(at);
      return r.ReadByte();
    }

    int ReadInt(int at)
    {
      r.Seek(at);
      return r.ReadInt32();
    }

    // The word at +4 is cut to its low byte. The three 32-bit values at +34, +38 and +42 form the
    // Dice.
    SavedItem ReadItem(int at) => new(ReadShort(at), ReadShort(at + 2), (byte) ReadShort(at + 4), ReadInt(at + 6),
      new Dice(ReadInt(at + 34), ReadInt(at + 38), ReadInt(at + 42)), ReadShort(at + 46), ReadShort(at + 66), ReadShort(at + 68), ReadShort(at + 76));

    return new(
      [.. Enumerable.Range(0, ResistanceCount).Select(i => ReadShort(ResistancesAt + 2 * i))],
      ReadShort(HitPointsAt), ReadShort(WillpowerAt), ReadShort(FatigueLimitAt), ReadShort(LifeStateAt),
      [.. Enumerable.Range(0, AfflictionCount).Select(i => ReadInt(AfflictionsAt + 4 * i))],
      ReadItem(BeforeItemsAt),
      [.. Enumerable.Range(0, QUAVIRA.Core.Items.Equipment.Slots).Select(i => ReadItem(ItemsAt + ItemBytes * i))],
      [.. Enumerable.Range(0, 5).Select(i => ReadShort(ReadyAt + 2 * i))],
      ReadInt(FinalBlowsAt), ReadInt(NpcKillsAt), ReadInt(MemberKillsAt), ReadInt(AssistsAt),
      (byte) ReadShort(CountFlagsAt), ReadInt(KillsAt), (byte) ReadShort(DeedFlagsAt))
    {
      // The hit points word at 246 is read again here, so both records carry the same value.
      SpellDeedFlags = ReadByte(SpellDeedFlagsAt),
      SpecialDeedFlags = ReadByte(SpecialDeedFlagsAt),
      CreatureWords = new(ReadShort(HitPointsAt), ReadShort(MaxHitPointsAt), ReadShort(FatigueAt), ReadShort(AccuracyAt),
        ReadShort(DefenseAt), ReadShort(ArmorClassAt), ReadShort(ShieldValueAt)) { ActionTime = ReadInt(ActionTimeAt) }
    };
  }
}
