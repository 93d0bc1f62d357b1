/*
 * Polygon style bits, combinable, using only the upper three bits of a byte.
 */
namespace QUAVIRA.Content.Models;

[Flags]
public enum PolygonStyle
{
    None        = 0x0,
    Translucent = 0x20,
    Masked      = 0x40,
    TwoSided    = 0x80,
}
