/*
 * Parses a lightmap texel file whose leading int32 must equal the exact count of bytes that follow
 * it; those bytes become the texel data.
 */
using System.Buffers.Binary;

namespace QUAVIRA.Content.Lighting;

/// <summary>LMAPTxls.blb: a stored size, then one byte per texel.</summary>
public sealed record LightmapTexels(ReadOnlyMemory<byte> Data)
{
    public static LightmapTexels Parse(ReadOnlyMemory<byte> file)
    {
        var r = new ByteReader(file, "Lightmap texels");
        var declared = r.ReadInt32();
        // For example, a 10-byte file must store 6.
        if (declared < 0 || declared != r.Remaining)
            throw r.Fail($"stored size {declared} but {r.Remaining} bytes follow");
        return new LightmapTexels(r.ReadBytes(declared));
    }
}
