/*
 * Holds one navigation point: position, links, flags and id.
 */
using QUAVIRA.Core;

namespace QUAVIRA.Content.Navigation;

public sealed record NavPoint(
    Vec3 Position, float Unknown, IReadOnlyList<short> Links, ushort Flags, ushort Id)
{
    public const int LinkCount = 6;
}
