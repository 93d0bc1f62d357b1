/*
 * Holds a weapon's special effect: kind, chance, amount and bonus, as one immutable value.
 */
namespace QUAVIRA.Core.Fight {

public readonly record struct WeaponSpecial(byte Kind, byte Chance, short Amount, int Bonus);

}
