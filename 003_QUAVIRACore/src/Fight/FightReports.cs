namespace QUAVIRA.Core.Fight;

/// <summary>Combat's text lines.</summary>
public enum FightLine { Attack, LostWeapon, Stalemate, Flee, Hit, Killed, Missed, Spoiled, SpellTransfer, NoAmmunition }

/// <summary>One combat line: who did what.</summary>
public readonly record struct FightReport(FightLine Line, int Mon, int Target, int Item, int Slot, int Verb, int Special);
