using QUAVIRA.Core;
using QUAVIRA.Core.Collision;

namespace QUAVIRA.Content.ExeTables;

/// <summary>deep6.exe's clip hull size table: three boxes of mins XYZ then maxs XYZ, plus a
/// fourth box read from the bytes that follow. The table exists three times in the image;
/// all copies are read and must agree.</summary>
public static class ClipHullSizesReader
{
    private const int HullCount = 3;
    private const int BoxBytes = 4 * 6;
    private const uint EntityCopy = 0x5E8E8C;
    private const uint EntityPadding = 0x5E8ED4;
    private const uint BspPhysicsCopy = 0x5EC36C;
    private const uint BspPhysicsPadding = 0x5EC3B4;
    private const uint CameraCopy = 0x5F0B84;
    private const uint CameraPadding = 0x5F0BCC;

    public static ClipHullSizes Read(ExeImage exe)
    {
        var hulls = ReadCopy(exe, BspPhysicsCopy, BspPhysicsPadding);
        // The BSP physics copy is the reference; a mismatch in either other copy fails the whole
        // read.
        if (hulls != ReadCopy(exe, EntityCopy, EntityPadding) ||
            hulls != ReadCopy(exe, CameraCopy, CameraPadding))
            throw new ContentFormatException("deep6.exe: the three copies of the hull size table differ");
        return hulls;
    }

    private static ClipHullSizes ReadCopy(ExeImage exe, uint sizes, uint padding)
    {
        // Three boxes of 24 bytes, 72 in all.
        var r = exe.ReaderAt(sizes, HullCount * BoxBytes);
        var hulls = new HullBox[HullCount];
        for (var i = 0; i < HullCount; i++)
            hulls[i] = ReadBox(r);
        // The fourth box is read separately at the padding address.
        return new ClipHullSizes(hulls[0], hulls[1], hulls[2], ReadBox(exe.ReaderAt(padding, BoxBytes)));
    }

    /// <summary>
    /// Mins come first, then maxs, each as X, Y, Z.
    /// </summary>
    private static HullBox ReadBox(ByteReader r) =>
        new(new Vec3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()),
            new Vec3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()));
}
