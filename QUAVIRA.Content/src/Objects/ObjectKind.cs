/*
 * Kinds of world object, with Deleted first and therefore zero by default.
 */
namespace QUAVIRA.Content.Objects;

public enum ObjectKind
{
    Deleted,
    Prop,
    Monster,
    Item,
    BspPlacement,
    Foliage,
    NavPoint,
    Light,
    Unrecognised,
}
