/*
 * Numbers nine character creation commands, with None as zero.
 */
namespace QUAVIRA.Core.Screens;

public enum CreationCommand
{
    None = 0,
    Picture = 1,
    Back = 2,
    Continue = 3,
    Ability = 4,
    Skill = 5,
    Spell = 6,
    Book = 7,
    Scroll = 8,
}
