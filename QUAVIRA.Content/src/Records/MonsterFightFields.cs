/*
 * Reads fight values straight from a MonsterRecord's raw bytes at fixed offsets, little-endian,
 * rather than from its decoded properties. Several offsets match where MonsterDatabase.Decode
 * reads a field: scores at 44 are its abilities, resistances are at 76, experience is at 156,
 * skill at 128 is KungFu and blood at 130 is BloodType.
 */
using System.Buffers.Binary;

namespace QUAVIRA.Content.Records;

/// <summary>
/// Named accessors over the raw monster record bytes a fight reads: the
/// scores, resistances and the other single values, each read little-endian
/// at a fixed record offset.
/// </summary>
public static class MonsterFightFields
{
    public const int ScoreCount = 8;
    public const int ResistanceCount = 16;

    private const int ScoresAt = 44;
    private const int ResistancesAt = 76;
    private const int ExperienceAt = 156;
    private const int LevelAt = 108;
    private const int SizeAt = 142;
    private const int BloodAt = 130;
    private const int TreasureAt = 168;
    private const int SkillAt = 128;
    private const int BowDelayAt = 300;

    public static short[] Scores(MonsterRecord r) => Shorts(r, ScoresAt, ScoreCount);
    public static short[] Resistances(MonsterRecord r) => Shorts(r, ResistancesAt, ResistanceCount);
    public static int Experience(MonsterRecord r) => Int(r, ExperienceAt);
    public static int Level(MonsterRecord r) => Int(r, LevelAt);
    public static short Size(MonsterRecord r) => Short(r, SizeAt);
    public static short Blood(MonsterRecord r) => Short(r, BloodAt);
    public static int Treasure(MonsterRecord r) => Int(r, TreasureAt);
    public static short Skill(MonsterRecord r) => Short(r, SkillAt);
    public static int BowDelay(MonsterRecord r) => Int(r, BowDelayAt);

    /// <summary>
    /// The span is sliced from the offset before reading two or four bytes, so an offset too close
    /// to or past the end of the record throws instead of yielding zero.
    /// </summary>
    private static short Short(MonsterRecord r, int at) => BinaryPrimitives.ReadInt16LittleEndian(r.RecordBytes.Span[at..]);
    private static int Int(MonsterRecord r, int at) => BinaryPrimitives.ReadInt32LittleEndian(r.RecordBytes.Span[at..]);

    /// <summary>
    /// Entry i sits at at + 2 * i, so the sixteen resistances run from 76 to 107. Each call fills a
    /// new array, so a caller's changes don't reach the record bytes.
    /// </summary>
    private static short[] Shorts(MonsterRecord r, int at, int count)
    {
        var values = new short[count];
        for (var i = 0; i < count; i++) values[i] = Short(r, at + 2 * i);
        return values;
    }
}
