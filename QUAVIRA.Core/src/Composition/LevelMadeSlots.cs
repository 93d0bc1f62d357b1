namespace QUAVIRA.Core.Composition;

// The creatures and things the level's rules made, and the creatures and
// things inside things made.
public sealed record LevelMadeSlots(
    int EncounterIndex, IReadOnlyList<short> Encounters,
    int FaunaIndex, IReadOnlyList<short> Fauna,
    IReadOnlyList<short> Conjured, IReadOnlyList<int> ConjureTime,
    IReadOnlyList<int> ConjureTurn,
    int WorldItemIndex, IReadOnlyList<int> WorldItems);
