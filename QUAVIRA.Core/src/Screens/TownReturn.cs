using System;
using System.Collections.Generic;
using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Creatures;

namespace QUAVIRA.Core.Screens;

/// <summary>
/// Bringing a party home and filing its members back into the roster beside the save.
/// </summary>
public static partial class TownReturn
{
    /// <summary>The state the party is in while it enters a town.</summary>
    public const int EnterTownState = 14;

    public const int TownHubState = 2;
    /// <summary>
    /// Passed to Record to leave a place's value unchanged.
    /// </summary>
    public const int KeepValue = -1;

    /// <summary>Files the player's members home to a town when the party is at the hub or entering
    /// a town, empties the party and, in those states, takes every member back in with the mana
    /// restored.</summary>
    /// <param name="player">Whose members are filed.</param>
    public static void ReturnParty(IRoster roster, TownParty party, IReadOnlyList<PartyMember> members, int state,
        int town, int player)
    {
        // Only the hub and entering-town states file members and take them back in.
        bool taken = state is TownHubState or EnterTownState;
        foreach (PartyMember member in members)
        {
            if (member.Player == player && taken)
            {
                member.HomeTown = town;
                Record(roster, member, TownHubState);
            }
        }
        // The party is emptied in every state, even when nobody is taken back.
        party.Clear();
        if (!taken)
        {
            return;
        }
        // Every member is taken back, other players' included. members must outlive the Clear;
        // Members returns a new list.
        foreach (PartyMember member in members)
        {
            ToTown(member);
            party.Add(member);
        }
    }

    /// <summary>Writes a member's record back to its place and sets the place's value, unless the
    /// value is <see cref="KeepValue"/>. A place without a record gets no record and the value 0.</summary>
    public static void Record(IRoster roster, PartyMember member, int value)
    {
        int slot = member.RosterSlot;
        // An empty place gets no record and the value 0. This happens even for KeepValue, so its
        // header is still written.
        if (roster.Places[slot] == 0)
        {
            value = 0;
        }
        else
        {
            roster.WriteRecord(slot, member);
        }
        if (value != KeepValue)
        {
            roster.Values[slot] = value;
            roster.WriteHeader();
        }
    }

    /// <summary>
    /// The afflictions that end with the level. Poison, insanity, disease and curses are the
    /// temple's to cure (<see cref="TempleRites.Price"/>), so they stay.
    /// </summary>
    private static readonly Affliction[] LevelAfflictions =
    [
        Affliction.Asleep, Affliction.Frightened, Affliction.Silenced, Affliction.Paralyzed,
        Affliction.Blinded, Affliction.Nauseous, Affliction.Calmed, Affliction.Charmed,
        Affliction.ManaLow, Affliction.ManaHigh,
    ];

    /// <summary>Restores a member's mana and clears the afflictions a level takes away.</summary>
    public static void ToTown(PartyMember member)
    {
        // Bounded by MaxMana, so Mana must be at least as long.
        for (int i = 0; i < member.MaxMana.Length; i++)
        {
            member.Mana[i] = member.MaxMana[i];
        }
        // Only these afflictions are cleared; the others stay.
        foreach (Affliction affliction in LevelAfflictions)
        {
            member.StatusWords.Afflictions[affliction] = 0;
        }
    }

    /// <summary>Files each of the player's members with the value 1 and empties the party.</summary>
    public static void LeaveTown(IRoster roster, TownParty party, int player)
    {
        foreach (PartyMember member in party.Members)
        {
            if (member.Player == player)
            {
                Record(roster, member, 1);
            }
        }
        party.Clear();
    }

    /// <summary>Empties the party, clears every value of the roster and writes each member who went
    /// out back dead: petrified at least 3 and without hit points.</summary>
    /// <param name="wereOut">The members who went out.</param>
    public static void ToGraveyard(IRoster roster, TownParty party, IReadOnlyList<int> wereOut)
    {
        party.Clear();
        // Values are zeroed first and the header is written once, after every member.
        Array.Clear(roster.Values);
        foreach (int member in wereOut)
        {
            PartyMember place = roster.Read(member);
            // Petrified values above 3 are kept.
            if (place.Petrified < 3)
            {
                place.Petrified = 3;
            }
            place.HitPoints = 0;
            roster.Write(member, place, 0);
        }
        roster.WriteHeader();
    }

    /// <summary>Writes every member's record back, keeping the roster's values.</summary>
    public static void SaveLocalParty(IRoster roster, TownParty party)
    {
        // KeepValue leaves filled places' values as they are.
        foreach (PartyMember member in party.Members)
        {
            Record(roster, member, KeepValue);
        }
    }
}
