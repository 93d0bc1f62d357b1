/*
 * Names four kinds of world object, starting with Other at 0.
 */
namespace QUAVIRA.Core.Physics;

public enum ObjectKind
{
    Other,
    Prop,
    Creature,
    Item,
}
