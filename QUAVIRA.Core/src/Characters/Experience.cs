using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.Fight;
using QUAVIRA.Core.Physics;

namespace QUAVIRA.Core.Characters;

/// <summary>The experience bookkeeping a combat kill and its awards feed: the pending sums in
/// the kill book and the member's own total.</summary>
public sealed class Experience
{
    private readonly CreatureTable _table;
    private readonly Party _party;
    private readonly KillBook _book;
    private readonly IExperienceSeams _seams;

    /// <summary>Binds the bookkeeping to the creature table, party, kill book and the seams.</summary>
    public Experience(CreatureTable table, Party party, KillBook book, IExperienceSeams seams)
    {
        _table = table;
        _party = party;
        _book = book;
        _seams = seams;
    }

    /// <summary>Adds a kill's award to the living members: all of them when sharing was on for
    /// everyone, otherwise the ones on the giver's player, each member with no player getting
    /// nothing.</summary>
    public void Share(int amount, int giver, bool everyone)
    {
        // The giver's player is looked up once. The giver need not be alive or in use.
        int giverPlayer = _seams.PlayerIndex(_party[giver].Player);
        for (int mon = 0; mon < 6; mon++)
        {
            Creature creature = _table[mon];
            if (creature.InUse == 0 || creature.DeathState != DeathStates.Alive)
            {
                continue;
            }

            int player = _seams.PlayerIndex(_party[mon].Player);
            // A member with no player never gets a share, even when sharing is on for everyone.
            if (player == -1)
            {
                continue;
            }

            if (everyone || player == giverPlayer)
            {
                // Sums build up across kills until Award applies and clears them.
                _book.ExperienceOwed[mon] += amount;
            }
        }
    }

    /// <summary>Applies each member's pending sum at the end of a fight: living members gain it
    /// and are told of it, and every pending sum is cleared.</summary>
    public void Award()
    {
        for (int mon = 0; mon < 6; mon++)
        {
            int amount = _book.ExperienceOwed[mon];
            // Members owed nothing are skipped and left untouched.
            if (amount != 0)
            {
                Creature creature = _table[mon];
                if (creature.InUse != 0 && creature.DeathState == DeathStates.Alive)
                {
                    _party[mon].Experience += amount;
                    // The panel is flagged for every living member, and again in Tell for the
                    // local player.
                    _book.PanelStale[mon] = true;
                    Tell(mon, amount);
                }

                // Cleared even for members not in use or not alive, so a share owed to a member
                // who died before Award is lost.
                _book.ExperienceOwed[mon] = 0;
            }
        }
    }

    /// <summary>Announces an award to the member's owning player: sent when it is not the local
    /// player, a written line when it is the local player and the local client is in a world,
    /// nothing otherwise.</summary>
    internal void Tell(int member, int amount)
    {
        // Compares the raw player value with the local player, not the index PlayerIndex gives.
        if (_party[member].Player != _book.LocalPlayer)
        {
            _seams.SendAward(member, amount);
        }
        else if (_seams.LocalPlayerInWorld())
        {
            _book.PanelStale[member] = true;
            _seams.AwardLine(member, amount);
        }
    }
}
