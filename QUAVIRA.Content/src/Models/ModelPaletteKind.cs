/*
 * Palette layouts a model can use, numbered from zero in order.
 */
namespace QUAVIRA.Content.Models;

public enum ModelPaletteKind
{
    Shaded16,
    Rgb24,
    Shared,
    Shaded16Alternate,
}
