/*
 * Numbers five front screen commands, with None as zero.
 */
namespace QUAVIRA.Core.Screens;

public enum FrontCommand
{
    None = 0,
    Quit = 1,
    Credits = 2,
    Intro = 3,
    Start = 4,
}
