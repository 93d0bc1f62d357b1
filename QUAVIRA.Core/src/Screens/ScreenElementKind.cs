/*
 * Numbers five kinds of screen element, starting with Button at 0.
 */
namespace QUAVIRA.Core.Screens;

public enum ScreenElementKind
{
    Button = 0,
    View = 1,
    Portrait = 2,
    NameBar = 3,
    Text = 4,
}
