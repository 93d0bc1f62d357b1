/*
 * Numbers four text request forms, starting with NewName at 0.
 */
namespace QUAVIRA.Core.Screens;

public enum TextRequestForm
{
    NewName = 0,
    Name = 1,
    ItemName = 2,
    Description = 3,
}
