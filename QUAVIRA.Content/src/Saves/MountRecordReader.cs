/*
 * Converts a mount record to and from 18 bytes: a 16-bit monster value at 0, four single bytes at
 * 2 through 5, then six 16-bit riders at 6, 8 and so on up to 16. BitConverter uses the machine's
 * byte order, and Parse does no length check, so a span under 18 bytes throws.
 */
using QUAVIRA.Core.PartyMovement;

namespace QUAVIRA.Content.Saves;

public static class MountRecordReader
{
    public const int Bytes = 18;
    private const int Riders = 6;
    private const int RidersAt = 6;

    public static MountRecord Parse(ReadOnlySpan<byte> bytes)
    {
        var record = new MountRecord
        {
            Monster = BitConverter.ToInt16(bytes),
            Seats = bytes[2], Byte3 = bytes[3], FollowTurns = bytes[4], Byte5 = bytes[5],
        };
        for (int i = 0; i < Riders; i++) record.Riders[i] = BitConverter.ToInt16(bytes[(RidersAt + 2 * i)..]);
        return record;
    }

    public static byte[] ToBytes(MountRecord r)
    {
        var bytes = new byte[Bytes];
        BitConverter.TryWriteBytes(bytes, r.Monster);
        (bytes[2], bytes[3], bytes[4], bytes[5]) = (r.Seats, r.Byte3, r.FollowTurns, r.Byte5);
        for (int i = 0; i < Riders; i++) BitConverter.TryWriteBytes(bytes.AsSpan(RidersAt + 2 * i), r.Riders[i]);
        return bytes;
    }
}
