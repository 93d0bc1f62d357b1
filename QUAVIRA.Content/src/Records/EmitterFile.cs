using System.Buffers.Binary;
using QUAVIRA.Core;
using QUAVIRA.Core.Particles;

namespace QUAVIRA.Content.Records;

/// <summary>
/// The layout is a 4-byte little-endian count followed by 128-byte records, with no header slot.
/// </summary>
public static class EmitterFile
{
    public const string Name = "emitters.dat";

    private const int TypeSize = 128;
    private const int GlowSizeStep = 8;

    /// <summary>
    /// Indexed by stored value minus one, and not sorted, so the order must be kept.
    /// </summary>
    private static ReadOnlySpan<int> Animations => [42, 43, 44, 46, 45, 47, 48, 49, 50];

    public static IReadOnlyList<BurstType> Read(ReadOnlySpan<byte> file)
    {
        int count = BinaryPrimitives.ReadInt32LittleEndian(file);
        // A negative count makes the List constructor throw, and a file shorter than the count
        // implies makes Slice throw.
        var table = new List<BurstType>(count);

        for (int n = 0; n < count; n++)
        {
            // The record is copied to an array because the local functions below cannot capture a
            // span.
            byte[] record = file.Slice(4 + TypeSize * n, TypeSize).ToArray();

            float F(int at) => BinaryPrimitives.ReadSingleLittleEndian(record.AsSpan(at));
            int I(int at) => BinaryPrimitives.ReadInt32LittleEndian(record.AsSpan(at));

            // The zero test covers all 32 bits, but only the low 16 select the animation.
            int texture = I(116) == 0 ? -1 : Animation(BinaryPrimitives.ReadInt16LittleEndian(record.AsSpan(116)));
            // The stored value is 1-based, so 1 becomes 0, and a zero field gives -1.
            int alternate = I(124) == 0 ? -1 : BinaryPrimitives.ReadInt16LittleEndian(record.AsSpan(124)) - 1;

            table.Add(new BurstType(
                Flags: (BurstTypeFlags)record[24],
                Yaw: (F(28), F(32)),
                Pitch: (F(36), F(40)),
                Speed: (F(44), F(48)),
                LifeMs: (I(52), I(56)),
                Size: (I(60), I(64)),
                Rate: (F(72), F(76)),
                Gravity: new Vec3(F(80), F(84), F(88)),
                Child: I(100),
                MaxCount: I(104),
                DurationMs: I(108),
                FirstStepMs: I(112),
                Picture: texture,
                Glow: alternate,
                GlowSize: I(68) * GlowSizeStep));
        }

        return table;
    }

    /// <summary>
    /// Only 1..9 map to an animation, so 1 gives 42 and 4 gives 46. Anything else gives -1.
    /// </summary>
    private static int Animation(int n) => n is >= 1 and <= 9 ? Animations[n - 1] : -1;
}
