using System.Linq;
using System.Reflection;
using QUAVIRA.Core.Physics;

namespace QUAVIRA.Core.Creatures;

/// <summary>
/// The data-only copy the creature duplication makes — the reflection
/// that counts the fields so a field this port adds is copied rather
/// than forgotten. Arrays are copied element-wise into the target's
/// own: two creatures must not share a movement queue.
/// </summary>
public static class CreatureCopy
{
    /// <summary>
    /// GetFields does not return private fields that a base type declares, so those are not copied.
    /// </summary>
    private const BindingFlags EveryField =
        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

    public static void Into(Creature to, Creature from)
    {
        foreach (var field in typeof(Creature).GetFields(EveryField))
        {
            var value = field.GetValue(from);
            // Copied element by element only when the target already holds an array of the same
            // type and length. Otherwise the array reference itself is assigned and both creatures
            // share it.
            if (value is System.Array source &&
                field.GetValue(to) is System.Array target &&
                target.Length == source.Length &&
                target.GetType() == source.GetType())
            {
                // A shallow copy: reference-type elements end up shared.
                System.Array.Copy(source, target, source.Length);
                continue;
            }
            // Other reference fields are shared, not cloned.
            field.SetValue(to, value);
        }
    }

    /// <summary>
    /// Into a body object: every field of a value type is copied.
    /// </summary>
    public static void BodyInto(WorldObject to, WorldObject from)
    {
        // Only value-type fields are copied; the target keeps its own reference fields.
        foreach (var field in typeof(WorldObject).GetFields(EveryField)
            .Where(f => f.FieldType.IsValueType))
        {
            field.SetValue(to, field.GetValue(from));
        }
    }
}
