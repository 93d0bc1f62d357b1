using System;
using System.Collections.Generic;

namespace QUAVIRA.Content.Saves;

/// <summary>One bound area's saved state.</summary>
public sealed record SavedBoundArea(
  int Area,
  short State,
  byte Armed,
  byte Inside,
  byte OneShot);

/// <summary>One special's saved state.</summary>
public sealed record SavedSpecial(
  int Special,
  short State,
  byte Armed,
  byte Unknown8,
  byte OneShot);

/// <summary>One switch's saved state.</summary>
public sealed record SavedSwitch(
  int Switch,
  short Target,
  byte Enabled,
  byte On,
  byte OneShot,
  byte Unlocked);

/// <summary>One trap's state and its run-time bytes.</summary>
public sealed record SavedTrap(
  int Trap,
  int Mask,
  int Type,
  short Locked,
  short Difficulty,
  short Attempts,
  IReadOnlyList<byte> RunTime);

/// <summary>One occupied slot of the event queue.</summary>
public sealed record SavedQueuedEvent(int Slot, IReadOnlyList<byte> Record, int Trigger)
{
  private const int RecordBytes = 28;

  /// <summary>The stored event code, read from the 28-byte record.</summary>
  public int Code => Word(0);

  public int Timer => Word(8);

  /// <summary>
  /// Any nonzero byte reads as true, while Of only writes 0 or 1.
  /// </summary>
  public bool Active => Record[24] != 0;

  public bool TimerStarted => Record[25] != 0;

  /// <summary>
  /// Two little-endian bytes cast to short, so FE FF reads back as -2.
  /// </summary>
  public short Who => (short)(Record[26] | (Record[27] << 8));

  /// <summary>
  /// Little-endian: the byte at the offset holds the lowest 8 bits, so bytes 01 00 00 80 read as
  /// 0x80000001.
  /// </summary>
  private int Word(int at) =>
    Record[at] | (Record[at + 1] << 8) | (Record[at + 2] << 16) | (Record[at + 3] << 24);

  /// <summary>Lays out a record from its readable fields, inverting the decode above.</summary>
  public static SavedQueuedEvent Of(
    int slot,
    int code,
    int timer,
    bool active,
    bool timerStarted,
    short who,
    int trigger)
  {
    // Bytes 4-7 and 12-23 are never written and stay zero.
    var r = new byte[RecordBytes];
    void Put(int at, int value) {
      for (int b = 0; b < 4; b++)
        r[at + b] = (byte)(value >> (8 * b));
    }

    Put(0, code);
    Put(8, timer);
    r[24] = (byte)(active ? 1 : 0);
    r[25] = (byte)(timerStarted ? 1 : 0);
    // Low byte first to match Who, so -2 is stored as FE FF.
    r[26] = (byte)who;
    r[27] = (byte)(who >> 8);
    return new SavedQueuedEvent(slot, r, trigger);
  }
}
