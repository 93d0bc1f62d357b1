using QUAVIRA.Core;

namespace QUAVIRA.Content.Saves;

/// <summary>
/// One object's disk-savable record.
/// </summary>
public sealed record SegmentObject(int Index, int RecordId, bool IsProp, Vec3 Position, Vec3 Angles, int Frame, byte Visible)
{
    /// <summary>Extra record bytes at an offset, else none.</summary>
    internal (int Offset, byte[] Bytes)? Extension { get; init; }
}
