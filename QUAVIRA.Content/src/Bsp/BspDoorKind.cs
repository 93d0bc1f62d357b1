/*
 * Door kinds, numbered from 1, so zero matches no named kind.
 */
namespace QUAVIRA.Content.Bsp;

public enum BspDoorKind
{
    Slide = 1,
    Rotate = 2,
}
