/*
 * Font glyph storage kinds: a single plane or colour.
 */
namespace QUAVIRA.Content.Text;

public enum FontGlyphKind
{
    OnePlane,
    Colour,
}
