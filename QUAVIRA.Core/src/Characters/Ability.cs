/*
 * Names the character abilities; Strength, valued zero, is the only one.
 */
namespace QUAVIRA.Core.Characters;

public enum Ability
{
    Strength = 0,
}
