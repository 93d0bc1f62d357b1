using System.Buffers.Binary;
using QUAVIRA.Content.Objects;

namespace QUAVIRA.Content.Records;

/// <summary>The fields of the record layouts, where those are named.</summary>
public static class RecordFacts
{
    // bytes 76 .. 87: six skill scores

    private const int SkillsAt = 76;

    /// <summary>The monster's score in the skill with the given index.</summary>
    public static short SkillScore(this MonsterRecord record, int index)
        => BinaryPrimitives.ReadInt16LittleEndian(record.RecordBytes.Span[(SkillsAt + index * 2)..]);

    /// <summary>
    /// The object's nav radius: the Parameter byte and the three bytes after it,
    /// read together as a float.
    /// </summary>
    public static float NavRadius(this ObjectRecord r)
        => BitConverter.ToSingle(
            new byte[] { r.Parameter, r.Extra33, r.Extra34, r.Extra35 });

    /// <summary>The object's navigation flags: the first byte of the unparsed field.</summary>
    public static byte NavFlagsByte(this ObjectRecord r) => r.Unparsed.Span[0];
}
