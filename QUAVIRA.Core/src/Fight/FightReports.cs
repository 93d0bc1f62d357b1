namespace QUAVIRA.Core.Fight;

/// <summary>One combat line: who did what.</summary>
public readonly record struct FightReport(FightLine Line, int Mon, int Target, int Item, int Slot, int Verb, int Special);
