namespace QUAVIRA.Content.Triggers;

/// <summary>Which actors an area tests for occupancy. The id says a party
/// member has crossed; the mode poses the question.</summary>
public enum BoundAreaActors : byte
{
    /// <summary>
    /// Raw byte values run from 0 to 5, so a zeroed byte reads as PartyMembers.
    /// </summary>
    PartyMembers         = 0,
    PartySlots           = 1,
    VisibleCreatures     = 2,
    NonPartyCreatures    = 3,
    SingleObject         = 4,
    AllCreatures         = 5,
}
