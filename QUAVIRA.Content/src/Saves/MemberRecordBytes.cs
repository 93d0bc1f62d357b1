/*
 * Converts a party member to and from its fixed 10232-byte save record, with every multi-byte
 * field stored little-endian at a fixed offset. Read decodes a whole record into a new PartyMember
 * and then hands the same span to the item, lexicon and NPC readers. Write encodes the member back
 * over a span the caller supplies and calls the matching writers plus the experience writer. Write
 * only touches bytes that some writer knows about, so anything else in the span survives, and a
 * caller can pass the bytes a member was read from. The smaller Read and Write methods move one
 * field group inside an existing record.
 */
using QUAVIRA.Core.Characters;

namespace QUAVIRA.Content.Saves;

public static class MemberRecordBytes
{
    /// <summary>
    /// Read and Write both reject any span whose length differs from this, so a record is always
    /// handled whole.
    /// </summary>
    public const int Size = 10232;

    /// <summary>
    /// Byte offsets into the record. Some groups sit back to back: the sixteen affliction ints at
    /// 0x1A0 end at 0x1E0, where the two far-mana shorts begin, and those end at 0x1E4, where
    /// MaxMana starts.
    /// </summary>
    private const int PlayerAt = 0x00, RosterSlotAt = 0x04, NameAt = 0x08, SexAt = 0x18, RaceAt = 0x1A,
        ClassAt = 0x1C, AbilitiesAt = 0x1E, BaseResistancesAt = 0x2E, ResistancesAt = 0x4E,
        WillpowerAt = 0xF0, AlignmentAt = 0xF2, SecondAlignmentAt = 0xF4, HitPointsAt = 0xF6,
        MaxHitPointsAt = 0xF8, CapacityAt = 0xFA, BodySizeAt = 0xFE, BodyWeightAt = 0x100,
        FatigueLimitAt = 0x102, FatigueAt = 0x104, AgeAt = 0x10C, LevelAt = 0x118, LevelMarkAt = 0x11A,
        HitRatingAt = 0x11C, ParryRatingAt = 0x120, ArmorClassAt = 0x122, ShieldRatingAt = 0x124,
        ArmorClassFineAt = 0x128, RampTimeAt = 0x12C, ModelPictureAt = 0x130,
        PortraitChoiceAt = 0x132, LikenessAt = 0x134, LikenessMarkAt = 0x135, SkillsAt = 0x140,
        TraitsAt = 0x190, PetrifiedAt = 0x19C, AfflictionsAt = 0x1A0, ReadyAt = 0x1CCC, QuestsAt = 0x1CE6,
        RoleLockAt = 0x274C, RoleLock2At = 0x274E, ModelScaleAt = 0x2750, StaminaAt = 0x2754,
        GroupAt = 0x2758, FightJumpAt = 0x2759, BlankMarkAt = 0x275A, DeedFlagsAt = 0x275C,
        SpellDeedFlagsAt = 0x275D, SpecialDeedFlagsAt = 0x2760, WisdomTestAt = 0x2762, HomeTownAt = 0x2764,
        Dword2768At = 0x2768, FinalBlowsAt = 0x2784, NpcKillsAt = 0x2788, MemberKillsAt = 0x278C,
        AssistsAt = 0x2790, GuildRanksAt = 0x2794, RoleLevelsAt = 0x279C, RoleMarksAt = 0x27AB,
        TrainingsAt = 0x27BC, HallGoldAt = 0x27C0, CountFlagsAt = 0x27C4, GuildPurchasesAt = 0x27C8,
        SpellsAt = 0x1EC, FarManaAt = 0x1E0, MaxManaAt = 0x1E4, BareCounterAt = 0x27E8, KillsAt = 0x27EC;

    /// <summary>
    /// First Mana index stored in the record: index 4 maps to 0x1E0 and index 5 to 0x1E2, and lower
    /// indices are neither read nor written by this class.
    /// </summary>
    private const int FarManaSchool = 4;

    /// <summary>
    /// Stops at whichever runs out first, the SpellsKnown array or the span, so it can run on a
    /// short span; a span of 0x1EC + 8 bytes fills only entries 0 and 1. The int-to-uint cast keeps
    /// the bit pattern.
    /// </summary>
    public static void ReadSpells(ReadOnlySpan<byte> r, PartyMember m)
    {
        for (int i = 0; i < m.SpellsKnown.Length && SpellsAt + 4 * i + 4 <= r.Length; i++)
            m.SpellsKnown[i] = (uint)I32(r, SpellsAt + 4 * i);
    }

    public static PartyMember Read(ReadOnlySpan<byte> r)
    {
        // Throws before any field is decoded, so a buffer of the wrong size never yields a partly
        // filled member.
        if (r.Length != Size) throw new ArgumentException($"a member record is {Size} bytes, not {r.Length}", nameof(r));
        // Single-byte fields are taken as raw bytes. Three offsets (0x275F, 0x110 and 0x114)
        // appear only as literals here, and Write does not put the two experience values itself.
        var m = new PartyMember
        {
            Player = I32(r, PlayerAt), RosterSlot = I32(r, RosterSlotAt),
            Sex = I16(r, SexAt), Race = I16(r, RaceAt), ClassCode = I16(r, ClassAt),
            Willpower = I16(r, WillpowerAt), Alignment = I16(r, AlignmentAt),
            SecondAlignment = I16(r, SecondAlignmentAt), HitPoints = I16(r, HitPointsAt),
            MaxHitPoints = I16(r, MaxHitPointsAt), Capacity = I16(r, CapacityAt), BodySize = I16(r, BodySizeAt),
            BodyWeight = I16(r, BodyWeightAt), FatigueLimit = I16(r, FatigueLimitAt),
            Fatigue = I16(r, FatigueAt), Age = I32(r, AgeAt), Level = I16(r, LevelAt),
            LevelMark = I16(r, LevelMarkAt), HitRating = I16(r, HitRatingAt), ParryRating = I16(r, ParryRatingAt),
            ArmorClass = I16(r, ArmorClassAt), ShieldRating = I16(r, ShieldRatingAt),
            ArmorClassFine = I32(r, ArmorClassFineAt), RampTime = I32(r, RampTimeAt),
            ModelPicture = I16(r, ModelPictureAt), PortraitChoice = I16(r, PortraitChoiceAt),
            Likeness = r[LikenessAt], LikenessMark = r[LikenessMarkAt],
            Petrified = I16(r, PetrifiedAt), RoleLock = I16(r, RoleLockAt), RoleLock2 = I16(r, RoleLock2At),
            ModelScale = I32(r, ModelScaleAt), Stamina = I32(r, StaminaAt), Group = r[GroupAt],
            FightJumpState = r[FightJumpAt], BlankMark = r[BlankMarkAt], DeedFlags = r[DeedFlagsAt],
            SpellDeedFlags = r[SpellDeedFlagsAt], SpecialDeedFlags = r[SpecialDeedFlagsAt],
            UseListKind = r[0x275F], WisdomTest = I16(r, WisdomTestAt), HomeTown = I32(r, HomeTownAt),
            Dword2768 = I32(r, Dword2768At), FinalBlows = I32(r, FinalBlowsAt), NpcKills = I32(r, NpcKillsAt),
            MemberKills = I32(r, MemberKillsAt), Assists = I32(r, AssistsAt), TrainingsTaken = (uint)I32(r, TrainingsAt),
            HallGold = I32(r, HallGoldAt), CountFlags = r[CountFlagsAt], BareCounter = I32(r, BareCounterAt),
            Kills = I32(r, KillsAt), Experience = I32(r, 0x110), NextLevelExperience = I32(r, 0x114),
        };
        // Copies exactly 16 bytes, so m.Name must hold at least 16 or CopyTo throws.
        r.Slice(NameAt, 16).CopyTo(m.Name);
        // The length of each destination array sets how many shorts are read, two bytes apart from
        // the given offset.
        Shorts(r, AbilitiesAt, m.Abilities);
        Shorts(r, BaseResistancesAt, m.BaseResistances);
        Shorts(r, ResistancesAt, m.Resistances);
        Shorts(r, SkillsAt, m.SkillPoints);
        Shorts(r, MaxManaAt, m.MaxMana);
        Shorts(r, ReadyAt, m.Ready);
        for (int i = 0; i < m.TraitWords.Length; i++) m.TraitWords[i] = (uint)I32(r, TraitsAt + 4 * i);
        ReadSpells(r, m);
        // Sixteen ints at four-byte steps, covering 0x1A0 through 0x1DF.
        for (int i = 0; i < 16; i++)
            m.StatusWords.Afflictions[i] = I32(r, AfflictionsAt + 4 * i);
        // Subtracting FarManaSchool turns mana index 4 into record offset 0x1E0 and index 5 into
        // 0x1E2.
        for (int i = FarManaSchool; i < 6; i++) m.Mana[i] = I16(r, FarManaAt + 2 * (i - FarManaSchool));
        r.Slice(QuestsAt, m.QuestFlags.Length).CopyTo(m.QuestFlags);
        r.Slice(GuildRanksAt, m.GuildRanks.Length).CopyTo(m.GuildRanks);
        for (int i = 0; i < m.GuildPurchases.Length; i++) m.GuildPurchases[i] = I32(r, GuildPurchasesAt + 4 * i);
        r.Slice(RoleLevelsAt, m.RoleLevels.Length).CopyTo(m.RoleLevels);
        // Role marks are signed, so a stored byte of 0xFF reads back as -1.
        for (int i = 0; i < m.RoleMarks.Length; i++) m.RoleMarks[i] = (sbyte)r[RoleMarksAt + i];

        // These readers fill more of the same member from the same record span, and the member is
        // returned only after all three have run.
        MemberItemBytes.Read(r, m);
        MemberLexiconBytes.Read(r, m);
        MemberNpcBytes.Read(r, m);
        return m;
    }

    /// <summary>
    /// Overwrites only the fields listed here and in the called writers. Every other byte of r is
    /// left as it was, so a zeroed span, as in Of, gives zeros there, while the span a member was
    /// read from keeps its unmodelled data.
    /// </summary>
    public static void Write(PartyMember m, Span<byte> r)
    {
        if (r.Length != Size) throw new ArgumentException($"a member record is {Size} bytes, not {r.Length}", nameof(r));
        Put32(r, PlayerAt, m.Player);
        Put32(r, RosterSlotAt, m.RosterSlot);
        // Writes the whole of m.Name, so a name longer than 16 bytes would run into Sex at 0x18.
        m.Name.CopyTo(r[NameAt..]);
        Put16(r, SexAt, m.Sex); Put16(r, RaceAt, m.Race); Put16(r, ClassAt, m.ClassCode);
        PutShorts(r, AbilitiesAt, m.Abilities);
        PutShorts(r, BaseResistancesAt, m.BaseResistances);
        PutShorts(r, ResistancesAt, m.Resistances);
        Put16(r, WillpowerAt, m.Willpower); Put16(r, AlignmentAt, m.Alignment); Put16(r, SecondAlignmentAt, m.SecondAlignment);
        Put16(r, HitPointsAt, m.HitPoints); Put16(r, MaxHitPointsAt, m.MaxHitPoints);
        Put16(r, CapacityAt, m.Capacity); Put16(r, BodySizeAt, m.BodySize);
        Put16(r, BodyWeightAt, m.BodyWeight); Put16(r, FatigueLimitAt, m.FatigueLimit);
        Put16(r, FatigueAt, m.Fatigue); Put32(r, AgeAt, m.Age);
        Put16(r, LevelAt, m.Level); Put16(r, LevelMarkAt, m.LevelMark);
        Put16(r, HitRatingAt, m.HitRating); Put16(r, ParryRatingAt, m.ParryRating);
        Put16(r, ArmorClassAt, m.ArmorClass); Put16(r, ShieldRatingAt, m.ShieldRating);
        Put32(r, ArmorClassFineAt, m.ArmorClassFine); Put32(r, RampTimeAt, m.RampTime);
        Put16(r, ModelPictureAt, m.ModelPicture); Put16(r, PortraitChoiceAt, m.PortraitChoice);
        r[LikenessAt] = m.Likeness;
        r[LikenessMarkAt] = m.LikenessMark;
        PutShorts(r, SkillsAt, m.SkillPoints);
        for (int i = 0; i < m.TraitWords.Length; i++) Put32(r, TraitsAt + 4 * i, (int)m.TraitWords[i]);
        WriteLifeState(m, r);
        for (int i = 0; i < 16; i++) Put32(r, AfflictionsAt + 4 * i, m.StatusWords.Afflictions[i]);
        WriteFarMana(m, r);
        PutShorts(r, MaxManaAt, m.MaxMana);
        for (int i = 1; i < m.SpellsKnown.Length; i++) Put32(r, SpellsAt + 4 * i, (int)m.SpellsKnown[i]);
        MemberItemBytes.Write(m, r);
        PutShorts(r, ReadyAt, m.Ready);
        m.QuestFlags.CopyTo(r[QuestsAt..]);
        MemberNpcBytes.Write(m, r);
        MemberLexiconBytes.Write(m, r);
        Put16(r, RoleLockAt, m.RoleLock); Put16(r, RoleLock2At, m.RoleLock2);
        Put32(r, ModelScaleAt, m.ModelScale); Put32(r, StaminaAt, m.Stamina);
        r[GroupAt] = m.Group;
        r[FightJumpAt] = m.FightJumpState;
        r[BlankMarkAt] = m.BlankMark;
        WriteDeedFlags(m, r);
        WriteUseList(m, r);
        Put16(r, WisdomTestAt, m.WisdomTest);
        Put32(r, HomeTownAt, m.HomeTown);
        Put32(r, Dword2768At, m.Dword2768);
        MemberExperienceBytes.Write(m, r);
        WriteKillCounts(m, r);
        WriteGuildAndRoles(m, r);
        Put32(r, HallGoldAt, m.HallGold);
        r[CountFlagsAt] = m.CountFlags;
        Put32(r, BareCounterAt, m.BareCounter);
        Put32(r, KillsAt, m.Kills);
    }

    /// <summary>
    /// Mirrors the guild and role part of Read. RoleMarks are cast to byte, so -1 is stored as
    /// 0xFF.
    /// </summary>
    private static void WriteGuildAndRoles(PartyMember m, Span<byte> r)
    {
        System.MemoryExtensions.CopyTo(m.GuildRanks, r[GuildRanksAt..]);
        for (int i = 0; i < m.GuildPurchases.Length; i++)
            Put32(r, GuildPurchasesAt + 4 * i, m.GuildPurchases[i]);
        System.MemoryExtensions.CopyTo(m.RoleLevels, r[RoleLevelsAt..]);
        for (int i = 0; i < m.RoleMarks.Length; i++) r[RoleMarksAt + i] = (byte)m.RoleMarks[i];
        Put32(r, TrainingsAt, (int)m.TrainingsTaken);
    }

    /// <summary>
    /// Partial writers like this one update a single field group in place and leave the rest of an
    /// existing record untouched. Unlike Write they do not check the span length, so a span that is
    /// too short makes the put throw.
    /// </summary>
    public static void WriteReady(PartyMember m, Span<byte> r) => PutShorts(r, ReadyAt, m.Ready);

    /// <summary>The life-state word (0x19C).</summary>
    public static void WriteLifeState(PartyMember m, Span<byte> r) => Put16(r, PetrifiedAt, m.Petrified);

    public static void WriteDeedFlags(PartyMember m, Span<byte> r)
    { r[DeedFlagsAt] = m.DeedFlags; r[SpellDeedFlagsAt] = m.SpellDeedFlags; r[SpecialDeedFlagsAt] = m.SpecialDeedFlags; }
    /// <summary>
    /// Uses the same offset that Read uses for UseListKind, given here as a literal.
    /// </summary>
    public static void WriteUseList(PartyMember m, Span<byte> r) => r[0x275F] = m.UseListKind;

    public static void WriteFarMana(PartyMember m, Span<byte> r)
    {
        for (int i = FarManaSchool; i < 6; i++) Put16(r, FarManaAt + 2 * (i - FarManaSchool), m.Mana[i]);
    }

    public static void WriteSkills(PartyMember m, Span<byte> r) => PutShorts(r, SkillsAt, m.SkillPoints);

    public static void WriteKillCounts(PartyMember m, Span<byte> r)
    {
        Put32(r, FinalBlowsAt, m.FinalBlows);
        Put32(r, NpcKillsAt, m.NpcKills);
        Put32(r, MemberKillsAt, m.MemberKills);
        Put32(r, AssistsAt, m.Assists);
    }

    public static void ReadResistances(ReadOnlySpan<byte> r, PartyMember m)
    {
        // Needs 0x4E + 32 = 0x6E bytes; a shorter span returns without throwing and leaves the
        // member unchanged.
        if (r.Length < ResistancesAt + 32) return;
        Shorts(r, BaseResistancesAt, m.BaseResistances);
        Shorts(r, ResistancesAt, m.Resistances);
    }

    public static void ReadRatings(ReadOnlySpan<byte> r, PartyMember m)
    {
        // The last field read, RampTime, spans 0x12C to 0x12F, so 0x130 bytes (ModelPictureAt) is
        // the least that suffices. Anything shorter leaves the member unchanged.
        if (r.Length < ModelPictureAt) return;
        (m.HitRating, m.ParryRating, m.ArmorClass, m.ShieldRating) =
            (I16(r, HitRatingAt), I16(r, ParryRatingAt), I16(r, ArmorClassAt), I16(r, ShieldRatingAt));
        (m.ArmorClassFine, m.RampTime) = (I32(r, ArmorClassFineAt), I32(r, RampTimeAt));
        m.BodyWeight = I16(r, BodyWeightAt);
    }

    /// <summary>
    /// Writes the same seven fields that ReadRatings reads, including BodyWeight at 0x100.
    /// </summary>
    public static void WriteRatings(PartyMember m, Span<byte> r)
    {
        Put16(r, HitRatingAt, m.HitRating);
        Put16(r, ParryRatingAt, m.ParryRating);
        Put16(r, ArmorClassAt, m.ArmorClass);
        Put16(r, ShieldRatingAt, m.ShieldRating);
        Put32(r, ArmorClassFineAt, m.ArmorClassFine);
        Put32(r, RampTimeAt, m.RampTime);
        Put16(r, BodyWeightAt, m.BodyWeight);
    }

    public static void WriteResistances(PartyMember m, Span<byte> r)
    {
        PutShorts(r, BaseResistancesAt, m.BaseResistances);
        PutShorts(r, ResistancesAt, m.Resistances);
    }

    /// <summary>
    /// Starts from a zeroed array, so bytes that no writer covers come out as zero.
    /// </summary>
    public static byte[] Of(PartyMember m)
    {
        var r = new byte[Size];
        Write(m, r);
        return r;
    }

    /// <summary>
    /// Slicing with r[at..] throws if at is past the end, and BinaryPrimitives throws if fewer than
    /// two or four bytes remain.
    /// </summary>
    private static short I16(ReadOnlySpan<byte> r, int at) => System.Buffers.Binary.BinaryPrimitives.ReadInt16LittleEndian(r[at..]);
    private static int I32(ReadOnlySpan<byte> r, int at) => System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(r[at..]);
    private static void Put16(Span<byte> r, int at, short v) => System.Buffers.Binary.BinaryPrimitives.WriteInt16LittleEndian(r[at..], v);
    private static void Put32(Span<byte> r, int at, int v) => System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(r[at..], v);
    /// <summary>
    /// The count comes from the array, not from the record, so a longer array reads on into the
    /// fields that follow.
    /// </summary>
    private static void Shorts(ReadOnlySpan<byte> r, int at, short[] to) { for (int i = 0; i < to.Length; i++) to[i] = I16(r, at + 2 * i); }
    private static void PutShorts(Span<byte> r, int at, short[] from) { for (int i = 0; i < from.Length; i++) Put16(r, at + 2 * i, from[i]); }
}
