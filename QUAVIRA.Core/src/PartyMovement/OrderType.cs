/*
 * Numbers order types as shorts; value 4 is unassigned, so casting 4 yields an unnamed value.
 */
namespace QUAVIRA.Core.PartyMovement;

public enum OrderType : short
{
    None = 0,
    Take = 1,
    Chest = 2,
    Switch = 3,
    Mount = 5,
    LatchProp = 6,
    Give = 7,
    LatchBody = 8,
    Move = 9,
    Smash = 10,
    Fountain = 11,
}
