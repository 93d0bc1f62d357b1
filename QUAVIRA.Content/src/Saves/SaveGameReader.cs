/*
 * Turns a save file into a SaveGame. It reads a 21-word header whose first word must be the format
 * version; the other words locate the description, the party-state block, the archive directory
 * and up to six member blocks. Parse reads the party-state block in one fixed order, reading past
 * the arrays it does not keep. It then seeks to each present member block and hands it to Member,
 * which decodes the 10232-byte character record through Character by absolute offsets. One
 * ByteReader moves by seeking, and At returns that same reader after moving it. The playable
 * segment comes from the archive, indexed by the party-state cursor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QUAVIRA.Core;
using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Fight;

namespace QUAVIRA.Content.Saves;

public static class SaveGameReader {
  private const int FormatVersion = 320;
  /// <summary>
  /// Header words by index: 3 is the description, 4 the party state, 7 the archive directory, 9 to
  /// 14 the six presence flags and 15 to 20 the six block offsets, so member slot 5 uses words 14
  /// and 20, the last of the 21.
  /// </summary>
  private const int HeaderWords = 21;
  private const int DescriptionWord = 3;
  private const int PartyStateWord = 4;
  private const int ArchiveOffsetWord = 7;
  private const int MemberPresentWord = 9;
  private const int MemberOffsetWord = 15;
  /// <summary>
  /// Archive directory words are indexed from the directory start: for spoke 2 the presence word
  /// sits at archiveAt+40, the offset at archiveAt+104 and the length at archiveAt+168.
  /// </summary>
  private const int ArchiveSegments = 16;
  private const int ArchiveSegmentPresentWord = 8;
  private const int ArchiveSegmentOffsetWord = 24;
  private const int ArchiveSegmentLengthWord = 40;
  private const int MemberCount = 6;
  private const int DescriptionBytes = 80;
  private const int DateBytes = 64;
  private const int ArrayOfSixInts = 24;
  private const int ArraysBeforeBanner = 4;
  private const int ArraysAfterBanner = 8;
  private const int ArraysBeforeReady = 2;
  private const int BallGlowBytes = 18;
  private const int LightAndInspectArrays = 7;
  private const int CharacterRecordBytes = 10232;
  private const int AttachmentSlots = 28;
  private const int AttachmentExtensionBytes = 168;
  private const int SpellMemoryBytes = 20;
  private const int NetManBytes = 302;
  private const int MountRecordBytes = 18;
  private const int NpcStatusBytes = 320;
  private const int NpcMessageBitBytes = 640;
  private const int WorldStateBytes = 4096;

  // Offsets into the 10232-byte character record.
  private const int NameOffset = 8;
  private const int NameBytes = 16;
  private const int GenderOffset = 24;
  private const int RaceOffset = 26;
  private const int ClassOffset = 28;
  private const int AbilitiesOffset = 30;
  private const int HitPointsOffset = 246;
  private const int BodySizeOffset = 254;
  private const int ManaOffset = 472;
  private const int MaxManaOffset = 484;
  /// <summary>
  /// Also used as the length of every per-member six-int array in the party-state block.
  /// </summary>
  private const int Schools = 6;
  private const int ModelOffset = 304;
  private const int SkillsOffset = 320;
  private const int TraitsOffset = 400;
  private const int LifeStateOffset = 412;
  /// <summary>
  /// These four fields lie past the record's middle, near its 10232-byte end.
  /// </summary>
  private const int WalkSpeedOffset = 10068;
  private const int GroupOffset = 10072;
  private const int FollowOffset = 10074;
  private const int PolymorphOffset = 10082;
  private const int AbilityCount = 8;
  private const int SkillCount = 33;
  private const int TraitWordCount = 3;

  /// <summary>
  /// Throws through r.Fail when the first header word is any value other than 320.
  /// </summary>
  public static SaveGame Parse(ReadOnlyMemory<byte> file) {
    var r = new ByteReader(file, "save");
    var header = new int[HeaderWords];
    for (int i = 0; i < header.Length; i++) header[i] = r.ReadInt32();
    if (header[0] != FormatVersion) throw r.Fail($"format {header[0]}, this reader knows {FormatVersion}");

    r.Seek(header[DescriptionWord]);
    var description = r.ReadFixedString(DescriptionBytes);
    var dateText = r.ReadFixedString(DateBytes);

    r.Seek(header[PartyStateWord]);
    // Kept for the SaveGame and also used as the spoke index when the archive segment is looked
    // up.
    int cursor = r.ReadInt32();
    int walk = r.ReadInt32();
    int[] walkOrder = Ints(r, Schools);
    // Three unkept six-int arrays, 72 bytes.
    r.Skip(ArrayOfSixInts * 3);
    int[] bannerLeaders = Ints(r, Schools);
    int[] combatIds = Ints(r, Schools);
    r.Skip(ArrayOfSixInts);
    int[] readyModes = Ints(r, Schools);
    int[] readyData = Ints(r, Schools);
    int[] readyTargets = Ints(r, Schools);
    int[] latches = Ints(r, Schools);
    // Two more unkept arrays, then one unkept 4-byte word.
    r.Skip(ArrayOfSixInts * ArraysBeforeReady);
    r.Skip(4);
    int steered = r.ReadInt32();
    int cameraMan = r.ReadInt32();
    var cameraRotation = new Vec3[Schools];
    for (int i = 0; i < cameraRotation.Length; i++) cameraRotation[i] = Vector(r);
    int cutsceneRunning = r.ReadInt32();
    r.Skip(36);
    var torchLights = new TorchLights(Ints(r, Schools), Ints(r, Schools));
    var spellLights = new TorchLights(Ints(r, Schools), Ints(r, Schools));
    int[] spiritEye = Ints(r, Schools);
    int[] inspectLevels = Ints(r, Schools);
    int[] inspectTraps = Ints(r, Schools);
    uint worldClockSeconds = r.ReadUInt32();
    int mindClock = r.ReadInt32();
    // 160 shorts and, below, 160 uints, matching the 320 and 640 byte sizes.
    var npcStatus = Shorts(r, NpcStatusBytes / 2);
    var npcMindBits = new uint[NpcMessageBitBytes / 4];
    for (int i = 0; i < npcMindBits.Length; i++) npcMindBits[i] = r.ReadUInt32();
    var worldStates = r.ReadBytes(WorldStateBytes);
    var portals = WorldData.PortalsIn(r.ReadBytes(352));
    // A count word comes first and the array holds six ints per count, so a count of 3 reads 18
    // ints and a count of 0 reads none; a negative count makes the array allocation throw.
    var fountainTimers = Ints(r, r.ReadInt32() * Schools);

    // Absent slots are skipped but the slot index is kept, and each Select step seeks before
    // reading. The blocks are read once, in slot order, because ToList enumerates the query.
    var members = Enumerable.Range(0, MemberCount)
      .Where(i => header[MemberPresentWord + i] != 0)
      .Select(i => { r.Seek(header[MemberOffsetWord + i]); return Member(r, i); })
      .ToList();

    // The walk order keeps only the first walk entries, clamped to 0..6: a walk of 3 keeps three,
    // -1 keeps none and 9 keeps all six.
    return new SaveGame(description, dateText, cursor, walkOrder[..Math.Clamp(walk, 0, Schools)], bannerLeaders,
      steered, cameraMan, cameraRotation, cutsceneRunning != 0, worldClockSeconds, members) {
        Segment = Segment(file, header[ArchiveOffsetWord], cursor),
        WorldStates = worldStates,
        ReadyModes = readyModes,
        ReadyData = readyData,
        ReadyTargets = readyTargets,
        Torches = torchLights,
        NpcMindBits = npcMindBits,
        NpcStatus = npcStatus,
        CombatIds = combatIds,
        LatchedProps = latches,
        InspectLevels = inspectLevels,
        InspectTraps = inspectTraps,
        SpellLights = spellLights,
        SpiritEye = spiritEye,
        NpcStopTime = mindClock,
        FountainTimers = fountainTimers,
        Portals = portals,
      };
  }

  /// <summary>
  /// The committed archive's image of a spoke, the playable segment when
  /// that spoke is the one a save was recorded in.
  /// </summary>
  static LevelSegment? Segment(ReadOnlyMemory<byte> file, int archiveAt, int spoke) {
    // A cursor outside the 16 directory entries, or a spoke marked absent, gives no segment.
    if (spoke < 0 || spoke >= ArchiveSegments) return null;
    // Uses its own reader so the caller's reader position is left alone.
    var r = new ByteReader(file, "save archive");
    r.Seek(archiveAt + (ArchiveSegmentPresentWord + spoke) * 4);
    if (r.ReadInt32() == 0) return null;
    r.Seek(archiveAt + (ArchiveSegmentOffsetWord + spoke) * 4);
    int at = r.ReadInt32();
    r.Seek(archiveAt + (ArchiveSegmentLengthWord + spoke) * 4);
    int length = r.ReadInt32();
    // The stored offset is relative to the directory start, not the file.
    return SegmentReader.Parse(file.Slice(archiveAt + at, length));
  }

  /// <summary>
  /// The record gets its own reader, so its absolute-offset reads cannot move r, which continues
  /// from the end of the record.
  /// </summary>
  static SavedMember Member(ByteReader r, int slot) {
    var character = r.ReadBytes(CharacterRecordBytes);
    var sheet = Character(new ByteReader(character, "save character"));
    r.Skip(56);
    var attached = r.ReadBytes(AttachmentSlots);
    // Each nonzero attachment byte has 168 extension bytes after the 28-byte table; three nonzero
    // bytes mean 504 bytes are skipped.
    r.Skip(attached.Count(u => u != 0) * AttachmentExtensionBytes);
    var position = Vector(r);
    var angles = Vector(r);
    int aiFlags = r.ReadInt32();
    bool visible = r.ReadInt32() != 0;
    var walkGoal = Vector(r);
    // Five ints, one fewer than the member count.
    var spellMemory = Ints(r, Schools - 1);
    int vampireBoon = r.ReadInt32();
    int specialOperation = r.ReadInt32();
    var man = r.ReadBytes(NetManBytes);
    var lastStep = Vector(r);
    float height = r.ReadSingle();
    int walkDistance = r.ReadInt32();
    int lockedTarget = r.ReadInt32();
    int targetFlag = r.ReadInt32();
    int target = r.ReadInt32();
    int currentSpell = r.ReadInt32();
    int currentItem = r.ReadInt32();
    int thrownWord = r.ReadInt32();
    byte damagers = r.ReadByte();
    short riding = r.ReadInt16();
    short mount = r.ReadInt16();
    // The 18-byte mount record is present only when mount is not -1; otherwise nothing is read and
    // the record stays null.
    var mountRecord = mount != -1 ? r.ReadBytes(MountRecordBytes) : null;
    ushort moveFlags = r.ReadUInt16();
    byte physicsState = r.ReadByte();
    float fallTime = r.ReadSingle();
    var impulseDirection = Vector(r);
    float impulseSpeed = r.ReadSingle();
    bool hasTurningObject = r.ReadInt32() != 0;
    return new SavedMember(slot, sheet, position, angles, aiFlags, visible, walkGoal, lastStep, height, target,
      riding, mount, moveFlags, physicsState, fallTime, impulseDirection, impulseSpeed, hasTurningObject) {
        MountRecord = mountRecord,
        Sheet = FightSheetReader.Parse(character),
        Man = ManRecordReader.Parse(man, "save man record"),
        ThrownWord = thrownWord,
        Damagers = damagers,
        Record = character,
        WalkDistance = walkDistance,
        LockedTarget = lockedTarget,
        TargetFlag = targetFlag,
        CurrentSpell = currentSpell,
        CurrentItem = currentItem,
        SpellMemory = spellMemory,
        VampireBoon = vampireBoon,
        SpecialOperation = specialOperation,
        Mana = Shorts(At(new ByteReader(character, "save character"), ManaOffset), 6),
        MaxMana = Shorts(At(new ByteReader(character, "save character"), MaxManaOffset), 6),
      };
  }

  /// <summary>
  /// A roster entry, the record and the fight sheet and nothing placed in a
  /// level, since a traveller has no body behind them.
  /// </summary>
  public static SavedMember MemberOf(byte[] record, int slot) {
    // The placement fields get defaults: visible, height 1536, and target, riding and mount all
    // -1, the value Member treats as having no mount record.
    var sheet = Character(new ByteReader(record, "roster character"));
    return new SavedMember(slot, sheet, default, default, 0, true, default, default,
      1536, -1, -1, -1, 0, 0, 0, default, 0, false) {
      Sheet = FightSheetReader.Parse(record),
      Record = record,
      Mana = Shorts(At(new ByteReader(record, "roster character"), ManaOffset), 6),
      MaxMana = Shorts(At(new ByteReader(record, "roster character"), MaxManaOffset), 6),
    };
  }

  /// <summary>
  /// Only the player word is read sequentially from offset 0. Every other field is read at its
  /// absolute offset, so the order of these reads does not matter.
  /// </summary>
  static SavedCharacter Character(ByteReader r) {
    int player = r.ReadInt32();
    string name = At(r, NameOffset).ReadFixedString(NameBytes);
    short gender = At(r, GenderOffset).ReadInt16();
    short race = At(r, RaceOffset).ReadInt16();
    short @class = At(r, ClassOffset).ReadInt16();
    short[] abilities = Shorts(At(r, AbilitiesOffset), AbilityCount);
    short hitPoints = At(r, HitPointsOffset).ReadInt16();
    short bodySize = At(r, BodySizeOffset).ReadInt16();
    short model = At(r, ModelOffset).ReadInt16();
    short[] skills = Shorts(At(r, SkillsOffset), SkillCount);
    var traitWords = new List<uint>();
    // The three trait words sit at 400, 404 and 408, just before the life state at 412.
    for (int i = 0; i < TraitWordCount; i++) traitWords.Add(At(r, TraitsOffset + i * 4).ReadUInt32());
    short lifeState = At(r, LifeStateOffset).ReadInt16();
    int walkSpeed = At(r, WalkSpeedOffset).ReadInt32();
    byte group = At(r, GroupOffset).ReadByte();
    byte follow = At(r, FollowOffset).ReadByte();
    ushort polymorph = At(r, PolymorphOffset).ReadUInt16();
    return new SavedCharacter(player, name, gender, race, @class, abilities, hitPoints, bodySize, model, skills,
      traitWords, lifeState, walkSpeed, group, follow, polymorph);
  }

  /// <summary>
  /// Moves and returns the same reader, so a read chained on it happens at the offset.
  /// </summary>
  static ByteReader At(ByteReader r, int offset) { r.Seek(offset); return r; }

  static int[] Ints(ByteReader r, int count) {
    var values = new int[count];
    for (int i = 0; i < count; i++) values[i] = r.ReadInt32();
    return values;
  }

  static short[] Shorts(ByteReader r, int count) {
    var values = new short[count];
    for (int i = 0; i < count; i++) values[i] = r.ReadInt16();
    return values;
  }

  /// <summary>
  /// Three floats read in X, Y, Z order.
  /// </summary>
  static Vec3 Vector(ByteReader r) => new(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
}
