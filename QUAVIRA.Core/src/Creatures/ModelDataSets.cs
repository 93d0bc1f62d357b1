/*
 * Holds the flag arrays that pick a model's animation data sets and attach points, and the slot
 * table of loaded model handles. Defaults raises the fixed default lists. ModelTable.Init zeroes
 * the record count and every handle but leaves RotationTrees unchanged.
 */
namespace QUAVIRA.Core.Creatures;

public sealed class ModelDataSets
{
    public const int SetCount = 256;
    public const int AttachCount = 28;

    private static ReadOnlySpan<byte> DefaultSets => [
        1, 2, 3, 4, 6, 8, 9, 11, 17, 20, 25, 26, 31, 35, 41, 44, 48, 49, 51, 52, 54,
        56, 57, 59, 60, 63, 70, 75, 80, 85, 90, 93, 94, 100, 102, 103, 105, 115, 119, 120,
        125, 126, 127, 129, 150, 159, 160, 168, 170, 171, 181, 182, 183, 184, 186, 187, 188,
        190, 191, 195, 230, 231, 232, 250, 251];

    private static ReadOnlySpan<byte> DetailSets => [0, 47, 50, 91, 110];

    private static ReadOnlySpan<byte> DefaultPoints => [0, 1, 3, 4, 5, 6, 8, 12, 13, 14];

    /// <summary>
    /// When detail is true the detail sets get 2 instead of 1. ModelAnimations.Read only tests for
    /// nonzero, so both values load the same there.
    /// </summary>
    public static ModelDataSets Defaults(bool detail)
    {
        var m = new ModelDataSets();
        foreach (byte s in DefaultSets) m.Sets[s] = 1;
        foreach (byte s in DetailSets) m.Sets[s] = (byte)(detail ? 2 : 1);
        foreach (byte p in DefaultPoints) m.Points[p] = 1;
        return m;
    }

    public byte[] Sets { get; } = new byte[SetCount];

    public byte[] Points { get; } = new byte[AttachCount];
}

// The record table holds 134 handle slots: 128 kind slots, then the member slots from
// MemberFirstSlot + member.
public sealed class ModelTable
{
    /// <summary>
    /// Slots past KindSlots are reached only through MemberSlot: member 0 maps to 128 and member 5
    /// maps to 133, the last of the 134.
    /// </summary>
    public const int Slots = 130 + 2 + 2;
    public const int MemberFirstSlot = 128;
    public const int KindSlots = 128;

    private readonly uint[] _handles = new uint[Slots];

    public int RecordCount { get; set; }

    public uint this[int slot]
    {
        get => _handles[slot];
        set => _handles[slot] = value;
    }

    public uint[] RotationTrees { get; } = new uint[3];

    public static int MemberSlot(int member) => MemberFirstSlot + member;

    public void Init()
    {
        RecordCount = 0;
        Array.Clear(_handles);
    }
}
