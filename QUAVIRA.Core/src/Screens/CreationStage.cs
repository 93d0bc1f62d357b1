/*
 * Orders the creation stages from Race at 0 to Over at 9.
 */
namespace QUAVIRA.Core.Screens;

public enum CreationStage
{
    Race = 0,
    Sex = 1,
    Likeness = 2,
    Role = 3,
    Abilities = 4,
    FirstSpell = 5,
    SecondSpell = 6,
    Skills = 7,
    Name = 8,
    Over = 9,
}
