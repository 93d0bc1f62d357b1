/*
 * Writes a SaveGame back over a parsed SaveFile by writing into its existing byte arrays. Fields
 * the model does not carry keep their loaded bytes. Lay writes the description and date, rebuilds
 * the archive when the save has one, stamps party-state fields at fixed offsets and writes the
 * world data. It then replaces each member block the save already holds with LayMember's result.
 * LayMember walks a block in the same order as the reader's Member, advancing a running offset.
 * Mount is the one step that can change a block's length, which is why LayMember reassigns and
 * returns the array.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using QUAVIRA.Core;

namespace QUAVIRA.Content.Saves;

/// <summary>Lays a level's gathered state over a loaded checkpoint.</summary>
public static class SaveGameWriter {
  const int MemberCount = 6;
  const int DescriptionBytes = 80;
  const int DateBytes = 64;
  const int SixInts = MemberCount * 4;
  const int Vector = 12;

  // Offsets into the reader's order.
  const int BannerLeadersAt = 8 + 4 * SixInts;
  /// <summary>
  /// These follow the reader's order: cursor and walk take 8 bytes, then six-int arrays of 24 bytes
  /// each. Banner leaders are at 104, the skipped array at 152 and ready modes, data and targets at
  /// 176, 200 and 224.
  /// </summary>
  const int NextOrderAt = 8 + 6 * SixInts;
  const int ReadyModesAt = 8 + 7 * SixInts;
  const int ReadyDataAt = 8 + 8 * SixInts;
  const int ReadyTargetsAt = 8 + 9 * SixInts;
  /// <summary>
  /// 324 lies after latches at 248, two skipped arrays and the skipped word at 320.
  /// </summary>
  const int SteeredAt = 81 * 4;
  const int CameraManAt = 82 * 4;
  const int TorchAt = 111 * 4;
  /// <summary>
  /// 444 plus seven six-int arrays of 168 bytes gives 612.
  /// </summary>
  const int ClockAt = 153 * 4;

  /// <summary>
  /// Byte 76 inside the 302-byte man record, six int16 values long.
  /// </summary>
  const int ManManaAt = 19 * 4;
  const int ManManaWords = 6;

  const int RecordBytes = 10232;
  const int AttachmentSlots = 28;
  const int AttachmentExtensionBytes = 168;
  const int SpellMemorySlots = 5;
  const int MountRecordBytes = 18;
  const short NoMount = -1;

  public static byte[] Write(ReadOnlySpan<byte> loaded, SaveGame now) => Lay(SaveFile.Parse(loaded), now).Bytes();

  /// <summary>
  /// The write path, the save at memory: <paramref name="save"/> is the
  /// opening save (or a blank one) and <paramref name="now"/> whatever the
  /// gathering maps out of the loaded level.
  /// </summary>
  public static SaveFile Lay(SaveFile save, SaveGame now) {
    // Longer text is cut to fit, with the NUL inside the field.
    Text(save.Description, 0, now.Description, DescriptionBytes);
    Text(save.Date, 0, now.DateText, DateBytes);
    // The archive is rebuilt only when the loaded save carries one.
    if (save.Archive is { } archiveBytes) save.Archive = Archive(GameArchive.Parse(archiveBytes), now).Bytes();

    var state = save.State;
    for (int i = 0; i < MemberCount; i++) {
      Put(state, TorchAt + i * 4, now.Torches.Radius[i]);
      Put(state, TorchAt + 6 * 4 + i * 4, now.Torches.Brightness[i]);
      Put(state, TorchAt + 12 * 4 + i * 4, now.SpellLights.Radius[i]);
      Put(state, TorchAt + 18 * 4 + i * 4, now.SpellLights.Brightness[i]);
      Put(state, TorchAt + 24 * 4 + i * 4, now.SpiritEye[i]);
      Put(state, 32 * 4 + i * 4, now.CombatIds[i]);
      Put(state, 62 * 4 + i * 4, now.LatchedProps[i]);
      Put(state, TorchAt + 30 * 4 + i * 4, now.InspectLevels[i]);
      Put(state, TorchAt + 36 * 4 + i * 4, now.InspectTraps[i]);
      Put(state, BannerLeadersAt + i * 4, now.BannerLeaders[i]);
      // When NextOrder is null the stored bytes at 152 stay as loaded.
      if (now.NextOrder is { } order)
        Put(state, NextOrderAt + i * 4, order[i]);
      Put(state, ReadyModesAt + i * 4, now.ReadyModes[i]);
      Put(state, ReadyDataAt + i * 4, now.ReadyData[i]);
      Put(state, ReadyTargetsAt + i * 4, now.ReadyTargets[i]);
    }

    // Steered is also written into the 4-byte word the reader skips just before 324.
    Put(state, 320, now.Steered);
    Put(state, SteeredAt, now.Steered);
    Put(state, CameraManAt, now.CameraMan);
    // Up to six 12-byte vectors starting at 332, where the reader's camera rotations begin.
    for (int i = 0; i < MemberCount && i < now.CameraRotation.Count; i++) Vec(state, 332 + i * Vector, now.CameraRotation[i]);

    WorldData.Write(state, ClockAt, now.WorldClockSeconds, now.NpcMindBits, now.WorldStates,
      now.Portals, now.NpcStopTime, now.NpcStatus);
    // The world data at 612 is 5416 bytes long, the same as clock, mind clock, 320, 640, 4096 and
    // 352 bytes, so the fountain count word sits at 6028.
    int fountLengthAt = ClockAt + 5416;
    // Timers are written only when stored count times six equals the model's count; a stored 2
    // needs exactly 12 timers, and otherwise the area is left unchanged.
    if (state.Length >= fountLengthAt + 4 && BitConverter.ToInt32(state, fountLengthAt) * MemberCount == now.FountainTimers.Count)
      for (int i = 0; i < now.FountainTimers.Count; i++) Put(state, fountLengthAt + 4 * (1 + i), now.FountainTimers[i]);

    // Members whose slot has no block in the save are not written.
    foreach (var member in now.Members)
      if (save.MemberBlocks[member.Slot] is { } block) save.MemberBlocks[member.Slot] = LayMember(block, member);

    return save;
  }

  /// <summary>
  /// The archive entry a level lays: the world state's file, and, when the
  /// model carries them, the roster and the spoke's block.
  /// </summary>
  public static GameArchive Archive(GameArchive files, SaveGame now) {
    // Only a world file of exactly 5416 bytes is rewritten. The spread builds a new array, so the
    // archive's own bytes are replaced through Set rather than written through.
    if (files.File("D6WORLD.DAT") is { Length: 5416 } world) {
      world = [.. world];
      WorldData.Write(world, 0, now.WorldClockSeconds, now.NpcMindBits, now.WorldStates,
        now.Portals, now.NpcStopTime, now.NpcStatus);
      files.Set("D6WORLD.DAT", world);
    }

    if (now.Roster is { } roster) files.Set("ROSTER.DAT", roster);
    // The same 0..15 range the reader's directory allows.
    if (now.Segment is { } segment && now.Spoke >= 0 && now.Spoke < 16)
      files.Set(GameArchive.SegmentFile(now.Spoke), SegmentWriter.Write(segment));
    return files;
  }

  /// <summary>A party record laid over the block the last load restored.</summary>
  public static byte[] LayMember(byte[] file, SavedMember m) {
    // The record is copied in only when it is exactly 10232 bytes; otherwise the loaded record
    // stays.
    if (m.Record.Count == RecordBytes) m.Record.ToArray().CopyTo(file, 0);
    // Attachments go in as int16 values from byte 10232, filling the 56 bytes the reader skips.
    for (int i = 0; i < AttachmentSlots && m.AttachedItems is { } attached && i < attached.Count; i++)
      BinaryPrimitives.WriteInt16LittleEndian(file.AsSpan(RecordBytes + i * 2), attached[i]);
    int at = 10288;
    // 10288 is 10232 plus those 56 bytes; nonzero bytes in the 28-byte table decide how many
    // 168-byte extensions to step over, as in the reader.
    int extensions = file.AsSpan(at, AttachmentSlots).ToArray().Count(u => u != 0);
    at += AttachmentSlots;
    at = Vec(file, at + extensions * AttachmentExtensionBytes, m.Position);
    at = Vec(file, at, m.Angles);
    Put(file, at, m.AiFlags);
    Put(file, at + 4, m.Visible ? 1 : 0);
    at = Vec(file, at + 8, m.WalkGoal);
    for (int i = 0; i < SpellMemorySlots && i < m.SpellMemory.Count; i++) Put(file, at + i * 4, m.SpellMemory[i]);
    Put(file, at + 20, m.VampireBoon);
    Put(file, at + 24, m.SpecialOperation);
    // Advances 28 bytes, covering the five spell-memory ints and the two words after them.
    at += AttachmentSlots;
    if (m.Man is { } man) {
      // The man model is written over a copy of the stored 302 bytes, then the six mana shorts go
      // in at byte 76, so Mana overrides that part before the copy goes back.
      var span = file.AsSpan(at, 302).ToArray();
      SegmentWriter.WriteOver(man, span);
      for (int i = 0; i < m.Mana.Count && i < ManManaWords; i++)
        BinaryPrimitives.WriteInt16LittleEndian(span.AsSpan(ManManaAt + i * 2), m.Mana[i]);
      span.CopyTo(file, at);
    }
    at += 302;
    at = Vec(file, at, m.LastStep);
    PutSingle(file, at, m.Height);
    Put(file, at + 4, m.WalkDistance);
    Put(file, at + 8, m.LockedTarget);
    Put(file, at + 12, m.TargetFlag);
    at += 16;
    Put(file, at, m.Target);
    Put(file, at + 4, m.CurrentSpell);
    Put(file, at + 8, m.CurrentItem);
    at += 12;
    Put(file, at, m.ThrownWord);
    file[at + 4] = m.Damagers;
    // The thrown word plus one damagers byte.
    at += 5;
    BinaryPrimitives.WriteInt16LittleEndian(file.AsSpan(at), m.Riding);
    // Mount may return a resized array. The offset then steps past riding, mount and, when a mount
    // is set, its 18-byte record.
    file = Mount(file, at + 2, m);
    at += 4 + (m.Mount != NoMount ? MountRecordBytes : 0);
    BinaryPrimitives.WriteUInt16LittleEndian(file.AsSpan(at), m.MoveFlags);
    file[at + 2] = m.PhysicsState;
    PutSingle(file, at + 3, m.FallTime);
    at = Vec(file, at + 7, m.ImpulseDirection);
    PutSingle(file, at, m.ImpulseSpeed);
    return file;
  }

  /// <summary>
  /// When the stored and wanted mount presence differ, the block is spliced. A stored -1 with a new
  /// mount inserts 18 zero bytes after the mount short, and the reverse removes 18. The new record
  /// is copied only when it is exactly 18 bytes.
  /// </summary>
  static byte[] Mount(byte[] block, int at, SavedMember m) {
    int found = BinaryPrimitives.ReadInt16LittleEndian(block.AsSpan(at)) != NoMount ? MountRecordBytes : 0;
    int wanted = m.Mount != NoMount ? MountRecordBytes : 0;
    if (found != wanted) {
      var rebuilt = new List<byte>();
      rebuilt.AddRange(block.AsSpan(0, at + 2));
      rebuilt.AddRange(new byte[wanted]);
      rebuilt.AddRange(block.AsSpan(at + 2 + found));
      block = [.. rebuilt];
    }
    BinaryPrimitives.WriteInt16LittleEndian(block.AsSpan(at), m.Mount);
    if (wanted != 0 && m.MountRecord is { } record && record.Length == MountRecordBytes)
      record.CopyTo(block, at + 2);
    return block;
  }

  static void Put(byte[] bytes, int at, int value) => BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(at), value);

  static void PutSingle(byte[] bytes, int at, float value) => BinaryPrimitives.WriteSingleLittleEndian(bytes.AsSpan(at), value);

  /// <summary>
  /// Returns the offset just past the 12 bytes written.
  /// </summary>
  static int Vec(byte[] bytes, int at, Vec3 v) {
    PutSingle(bytes, at, v.X);
    PutSingle(bytes, at + 4, v.Y);
    PutSingle(bytes, at + 8, v.Z);
    return at + Vector;
  }

  /// <summary>
  /// A block's bytes with <paramref name="text"/> laid into its text field,
  /// NUL-terminated, so a field's remainder keeps its layout and its own
  /// strings. <paramref name="field"/> is copied, never written.
  /// </summary>
  public static byte[] Field(byte[] field, string text) {
    var copy = field.ToArray();
    Text(copy, 0, text, copy.Length);
    return copy;
  }

  /// <summary>
  /// Text is encoded as Latin-1. An 80-byte field given 100 characters keeps 79 bytes and a NUL at
  /// 79, and bytes after the NUL are left as they were.
  /// </summary>
  static void Text(byte[] bytes, int at, string text, int size) {
    var encoded = Encoding.Latin1.GetBytes(text);
    int length = Math.Min(encoded.Length, size - 1);   // NUL-terminated
    encoded.AsSpan(0, length).CopyTo(bytes.AsSpan(at));
    bytes[at + length] = 0;
  }
}
