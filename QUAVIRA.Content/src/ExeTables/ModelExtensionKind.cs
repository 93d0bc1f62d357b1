/*
 * Model extension kinds, stored as a byte, with zero meaning none.
 */
namespace QUAVIRA.Content.ExeTables;

public enum ModelExtensionKind : byte
{
    None = 0,
    AnimatedTexture = 1,
    AlphaEffect = 2,
}
