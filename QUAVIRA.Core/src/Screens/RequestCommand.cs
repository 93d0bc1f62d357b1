/*
 * Numbers a request command as none, left or right.
 */
namespace QUAVIRA.Core.Screens;

public enum RequestCommand
{
    None = 0,
    Left = 1,
    Right = 2,
}
