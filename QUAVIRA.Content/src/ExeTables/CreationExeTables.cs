using QUAVIRA.Core.Characters;

namespace QUAVIRA.Content.ExeTables;

/// <summary>
/// <c>CreationTables</c>, read from the executable.
/// </summary>
public static class CreationExeTables
{
    /// <summary>The height-and-weight table: eight bytes per entry.</summary>
    private const uint CharHtWt = 0x5D4BB8;

    /// <summary>The role ability ranks.</summary>
    private const uint RoleAbilRank = 0x5D494C;

    /// <summary>The clans' bonuses.</summary>
    private const uint ClanAbil = 0x5D49C4;

    /// <summary>The two selectable genders' bonuses.</summary>
    private const uint GendAbil = 0x5D490C;

    /// <summary>The picture table: two words per entry.</summary>
    private const uint PicPort = 0x5D5110;

    /// <summary>The roles' class and skill rows.</summary>
    private const uint SkillTable = 0x5D4CD0;

    /// <summary>The factor the creation screen scales heights by.</summary>
    private const uint ScaleFactor = 0x5C41BF;

    /// <summary>The two genders.</summary>
    private const int Sexes = 2;

    /// <summary>The bonus words in a row.</summary>
    private const int Abilities = 8;

    /// <summary>A 32-bit height and a 16-bit weight, padded to eight bytes.</summary>
    private const int HeightWeightBytes = 8;

    /// <summary>The bytes of one bonus word.</summary>
    private const int BonusBytes = 4;

    /// <summary>
    /// The tables the creation screen consumes, then the scale factor the
    /// screen multiplies heights by.
    /// </summary>
    public static CreationTables Read(ExeImage exe)
    {
        // Ten rows per gender for height-and-weight and pictures, and ten clans. For example, 10 ×
        // 2 genders = 20 entries.
        const int rows = 10;

        // 20 entries × 8 bytes = 160 bytes.
        var chars = exe.ReaderAt(CharHtWt, rows * Sexes * HeightWeightBytes);
        var height = new short[rows * Sexes];
        var weight = new short[rows * Sexes];
        for (var i = 0; i < height.Length; i++)
        {
            // The 32-bit height is cut to its low 16 bits, so a value outside the short range
            // wraps.
            height[i] = (short)chars.ReadInt32();
            weight[i] = chars.ReadInt16();
            // The two padding bytes are skipped so each entry starts 8 bytes after the last.
            chars.Skip(2);
        }

        // 15 roles × 8 abilities, one byte each: 120 bytes.
        var ranks = exe.Bytes(RoleAbilRank, Abilities * 15).ToArray();

        // 20 entries of two 16-bit words, the first likeness and the likeness count: 80 bytes.
        var pictures = exe.ReaderAt(PicPort, rows * Sexes * 4);
        var likenessFirst = new short[rows * Sexes];
        var likenessCount = new short[rows * Sexes];
        for (var i = 0; i < likenessFirst.Length; i++)
        {
            likenessFirst[i] = pictures.ReadInt16();
            likenessCount[i] = pictures.ReadInt16();
        }

        // The class and skill rows stay as 495 raw bytes.
        var classes = exe.Bytes(SkillTable, 495).ToArray();

        return new CreationTables(
            height,
            weight,
            ranks,
            Bonuses(exe, ClanAbil, rows),
            Bonuses(exe, GendAbil, Sexes),
            likenessFirst,
            likenessCount,
            classes,
            BitConverter.ToDouble(exe.Bytes(ScaleFactor, 8)));
    }

    /// <summary>
    /// Only the first two bytes of each four-byte bonus word are kept. For example, clans take 10 ×
    /// 8 × 4 = 320 bytes and genders 2 × 8 × 4 = 64.
    /// </summary>
    private static short[] Bonuses(ExeImage exe, uint at, int rows)
    {
        var reader = exe.ReaderAt(at, rows * Abilities * BonusBytes);
        var result = new short[rows * Abilities];
        for (var i = 0; i < result.Length; i++)
        {
            result[i] = reader.ReadInt16();
            reader.Skip(2);
        }

        return result;
    }
}
