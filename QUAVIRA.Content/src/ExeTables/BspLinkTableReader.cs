using QUAVIRA.Core.Composition;

namespace QUAVIRA.Content.ExeTables;

/// <summary>deep6.exe's spoke-sector link tables: 17x17 signed bytes per spoke starting at
/// 0x5EB13C; a read returns the tables of spokes 0 through the one asked for.</summary>
public static class BspLinkTableReader
{
    private const uint Address = 0x5EB13C;
    private const int Rooms = 17;

    public static sbyte[] Read(ExeImage exe, int spoke)
    {
        // Spoke s reads (s + 1) * 289 bytes; spoke n's table starts at n * 289, e.g. spoke 2 at
        // 578.
        var bytes = exe.Bytes(Address, (spoke + 1) * Rooms * Rooms);
        var tables = new sbyte[bytes.Length];
        for (var i = 0; i < tables.Length; i++) tables[i] = (sbyte)bytes[i];
        return tables;
    }
}
