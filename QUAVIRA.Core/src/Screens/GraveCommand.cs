/*
 * Numbers two grave screen commands from 1; no member is 0, so default(GraveCommand) is unnamed.
 */
namespace QUAVIRA.Core.Screens;

public enum GraveCommand
{
    Grave = 1,
    Exit = 2,
}
