/*
 * Reads the character tables from fixed addresses in the executable image and packs them into one
 * CharacterTables. Tables with several ints per class are read as one flat run and then split into
 * columns with Every. The resistance and school values are 16-bit, the role minimums are single
 * bytes, and the trait prices are 32-bit ints.
 */
using QUAVIRA.Core.Characters;

namespace QUAVIRA.Content.ExeTables;

/// <summary>The character data tables of the executable: per-class experience and hit-die
/// values, per-race resistances, per-role ability minimums, per-school abilities and the
/// trait prices.</summary>
public static class CharacterExeTables
{
    public const int Races = 10;
    public const int Classes = 15;
    public const int Roles = 15;
    public const int Schools = 6;

    public const int Traits = 66;

    private const uint ExpBase = 0x5D4858;
    private const uint RoleMinAbil = 0x5D4B40;
    private const uint CharHd = 0x5D4C58;
    private const uint ClanResist = 0x5D4EC0;
    private const uint SchoolAbility = 0x5D50A0;
    private const uint EpowerPrice = 0x5ED018;
    private const int Abilities = 8;
    private const int Resistances = 16;

    public static CharacterTables Read(ExeImage exe)
    {
        // Three ints per class are stored row by row, so 15 classes give 45 ints; Every takes
        // offsets 0, 1 and 2 of each group of three to make three 15-entry arrays.
        var exp = Ints(exe, ExpBase, Classes * 3);
        var hd = Ints(exe, CharHd, Classes * 2);
        // Ten races of 16 int16 values each take 320 bytes and are read in order into a 10-by-16
        // array.
        var resist = exe.ReaderAt(ClanResist, Races * Resistances * 2);
        var levelResistances = Enumerable.Range(0, Races)
            .Select(_ => Enumerable.Range(0, Resistances).Select(_ => resist.ReadInt16()).ToArray())
            .ToArray();
        var mins = exe.Bytes(RoleMinAbil, Roles * Abilities).ToArray();
        // The flat 120 bytes are cut into 15 rows of 8, with row r starting at r * 8.
        var roleMinimums = Enumerable.Range(0, Roles).Select(r => mins.AsSpan(r * Abilities, Abilities).ToArray()).ToArray();
        var schools = exe.ReaderAt(SchoolAbility, Schools * 2);
        var schoolAbility = Enumerable.Range(0, Schools).Select(_ => schools.ReadInt16()).ToArray();
        return new CharacterTables(
            Every(exp, 3, 0), Every(exp, 3, 1), Every(exp, 3, 2),
            Every(hd, 2, 0), Every(hd, 2, 1),
            levelResistances, roleMinimums,
            schoolAbility,
            Ints(exe, EpowerPrice, Traits));
    }

    /// <summary>
    /// Reads count consecutive 32-bit ints through one reader sized count * 4 bytes.
    /// </summary>
    private static int[] Ints(ExeImage exe, uint at, int count)
    {
        var r = exe.ReaderAt(at, count * 4);
        return Enumerable.Range(0, count).Select(_ => r.ReadInt32()).ToArray();
    }

    /// <summary>A table read as values per row stored stride-apart.</summary>
    private static int[] Every(int[] values, int stride, int first) =>
        Enumerable.Range(0, values.Length / stride).Select(i => values[i * stride + first]).ToArray();
}
