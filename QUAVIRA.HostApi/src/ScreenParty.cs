/*
 * Wraps a member array and a shared name buffer, and NameOf cuts each member's name out of Names
 * by its offset and length.
 */
using System;

namespace QUAVIRA.HostApi;

public readonly unsafe struct ScreenParty(ScreenMember* members, int count, char* names, int namesLength)
{
    public ScreenMember* Members { get; } = members;
    public int Count { get; } = count;
    public char* Names { get; } = names;
    public int NamesLength { get; } = namesLength;

    /// <summary>False when the host gave no party at all.</summary>
    public bool Given => Members != null;

    public ReadOnlySpan<ScreenMember> MemberSpan => Members != null ? new ReadOnlySpan<ScreenMember>(Members, Count) : default;
    /// <summary>
    /// Gives an empty span when Names is null or the name has zero length; otherwise NameStart plus
    /// NameLength must stay within NamesLength.
    /// </summary>
    public ReadOnlySpan<char> NameOf(in ScreenMember member) => Names != null && member.NameLength != 0
        ? new ReadOnlySpan<char>(Names + member.NameStart, member.NameLength)
        : default;
}
