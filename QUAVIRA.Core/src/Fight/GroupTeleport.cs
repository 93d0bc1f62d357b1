using System;
using System.Collections.Generic;
using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Creatures;

namespace QUAVIRA.Core.Fight;

/// <summary>Teleport.c:95-116 TeleportGroup: locates a group leader's banner
/// then delegates to the base Teleport.c:71-92 routine.
/// @origin Teleport.c:95-116 TeleportGroup(mon; ExecutableCode.c:2338 caller)</summary>
public sealed class GroupTeleport
{
    CreatureTable table;
    Func<int, PartyMember?> member;
    IReadOnlyList<int> bannerLeader;
    IGroupTeleportSeams seams;

    const short NotRiding = -1;

    public GroupTeleport(CreatureTable table, Func<int, PartyMember?> member,
        IReadOnlyList<int> bannerLeader, IGroupTeleportSeams seams)
    {
        this.table = table;
        this.member = member;
        this.bannerLeader = bannerLeader;
        this.seams = seams;
    }

    // @origin Teleport.c:95-116 Teleport(mon, to)
    public void Teleport(int mon, Vec3 to)
    {
        if (mon < 6)
        {
            // A party member never teleports alone. Its group's banner leader moves instead, or
            // the mount that leader rides. A null member falls back to group 0.
            int leader = bannerLeader[member(mon)?.Group ?? 0];
            short riding = table[leader].Riding;
            mon = riding != NotRiding ? riding : leader;
        }

        // Creatures at index 6 and above move themselves.
        seams.ToBase(mon, to);
    }
}
