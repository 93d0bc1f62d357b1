/*
 * Numbers five save and load commands, starting with Save at 0.
 */
namespace QUAVIRA.Core.Screens;

public enum SaveLoadCommand
{
    Save = 0,
    Resume = 1,
    Exit = 2,
    Delete = 3,
    Slot = 4,
}
