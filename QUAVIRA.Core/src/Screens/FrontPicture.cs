/*
 * Numbers three front screen pictures from 0 to 2.
 */
namespace QUAVIRA.Core.Screens;

public enum FrontPicture
{
    Logo = 0,
    Menu = 1,
    Credits = 2,
}
