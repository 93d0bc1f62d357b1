/*
 * Packs the town party's members into two pinned arrays, with their names laid end to end in a
 * shared character buffer, and hands the screen a ScreenParty that points into them. Each member
 * keeps its name's start and length in that buffer, and every call overwrites both arrays.
 */
using System.Runtime.CompilerServices;
using QUAVIRA.Core.Screens;
using QUAVIRA.Content.Saves;
using QUAVIRA.HostApi;
using QUAVIRA.Runner.Walk;

namespace QUAVIRA.Runner.Screens;

/// <summary>A fixed-size buffer for the town party window, reused between turns.</summary>
public sealed class TownPartyBuffer
{
    private const int Dead = 3;
    private const int LastLifeIcon = 5;
    private const int FullBar = 1;

    public unsafe ScreenParty Party(TownParty party, RosterFile roster)
    {
        var nameAt = 0;

        for (var index = 0; index < party.Count; index++)
        {
            var member = party.Member(index);
            var record = party.Records[member];
            // A name is cut to the space left in the buffer: with 90 characters used, a
            // 10-character name keeps 6.
            var name = record.NameText.AsSpan(0, Math.Min(record.NameText.Length, _names.Length - nameAt));

            name.CopyTo(_names.AsSpan(nameAt));

            var petrified = record.Petrified;

            // A petrified value of 3 or more picks the death portrait; only values 1 to 5 reach
            // the life icon.
            _members[index] = new ScreenMember(
                nameAt,
                name.Length,
                LevelLoader.PortraitOf(roster.RecordOf(record)),
                petrified >= Dead ? WorldValues.DeadPortrait(record) : -1,
                record.HitPoints,
                record.MaxHitPoints,
                FullBar,
                FullBar,
                record.ClassCode,
                record.ArmorClass,
                record.Group,
                petrified is > 0 and <= LastLifeIcon ? petrified : 0,
                record.Experience >= record.NextLevelExperience && record.NextLevelExperience > 0,
                member == party.Steered);
            nameAt += name.Length;
        }

        fixed (ScreenMember* members = _members)
        fixed (char* names = _names)
        {
            // The pointers stay valid after the fixed block because both arrays were allocated
            // pinned.
            return new ScreenParty(members, party.Count, names, nameAt);
        }
    }

    private readonly ScreenMember[] _members = GC.AllocateArray<ScreenMember>(6, pinned: true);
    private readonly char[] _names = GC.AllocateArray<char>(96, pinned: true);
}
