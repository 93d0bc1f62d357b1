/*
 * Reads 29 fixed-size 48-byte rows out of the executable image and turns each into a BspEntityName
 * holding the row's first two ints and the ASCII text stored from byte 8 on.
 */
using System.Text;
using QUAVIRA.Core.Composition;

namespace QUAVIRA.Content.ExeTables;

/// <summary>The executable's 29-row name table (0x5F05DC): 48-byte rows of two ints, then a
/// NUL-terminated ASCII name at byte 8.</summary>
public static class BspEntityNameTable
{
    private const uint Table = 0x5F05DC;
    private const int Rows = 29;
    private const int RowBytes = 48;
    private const int NameAt = 8;

    public static IReadOnlyList<BspEntityName> Read(ExeImage exe)
    {
        // A single read covers the whole table, 29 * 48 = 1392 bytes, and each row is then sliced
        // out of it at row * 48.
        var bytes = exe.Bytes(Table, Rows * RowBytes);
        var rows = new List<BspEntityName>(Rows);
        for (var row = 0; row < Rows; row++)
        {
            var record = bytes.Slice(row * RowBytes, RowBytes);
            var name = record[NameAt..];
            // When the 40 bytes after the two ints hold no NUL, all 40 of them become the name.
            var terminator = name.IndexOf((byte)0);
            rows.Add(new BspEntityName(
                BitConverter.ToInt32(record[..4]),
                BitConverter.ToInt32(record[4..8]),
                Encoding.ASCII.GetString(terminator < 0 ? name : name[..terminator])));
        }
        return rows;
    }
}
