using System.Reflection;
using System.Runtime.CompilerServices;
using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Events;
using QUAVIRA.Core.Physics;

namespace QUAVIRA.Core.Composition;

/// <summary>
/// The starting events and records, copied deep so that no session shares mutable state
/// with another: arrays and objects are duplicated, strings, delegates, enums and primitives
/// are kept, and an object reached twice is copied once.
/// </summary>
public static class StartCopy
{
    private const BindingFlags Instance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

    /// <summary>
    /// The party member's record, copied deep before a session touches it.
    /// </summary>
    public static PartyMember Member(PartyMember record) => Deep(record);

    /// <summary>
    /// WorldStates gets a new collection holding the same elements, not copies of them. Members not
    /// named here keep the original's references.
    /// </summary>
    public static StartingEvents Events(StartingEvents events) => events with
    {
        WorldStates = [.. events.WorldStates],
        Triggers = Deep(events.Triggers),
        BoundAreas = Deep(events.BoundAreas),
        Specials = Deep(events.Specials),
        Switches = Deep(events.Switches),
    };

    /// <summary>
    /// Reference equality keeps objects that override Equals apart, so each one is copied on its
    /// own.
    /// </summary>
    public static T Deep<T>(T value) where T : class => (T)Copy(value, new(ReferenceEqualityComparer.Instance))!;

    /// <summary>
    /// The graph copied: strings, delegates, primitives and enums as they stand, arrays element
    /// by element, and other objects field by field through their base types, each reference
    /// object copied once however often it is reached.
    /// </summary>
    private static object? Copy(object? value, Dictionary<object, object> copies)
    {
        if (value is null or string or Delegate)
            return value;

        var type = value.GetType();
        if (type.IsPrimitive || type.IsEnum)
            return value;

        // Value types are not looked up, since each boxing makes a new object.
        if (!type.IsValueType && copies.TryGetValue(value, out var seen))
            return seen;

        if (value is Array source)
        {
            var copy = Array.CreateInstance(type.GetElementType()!, source.Length);
            // The copy is registered before its elements are copied, so a cycle back to this array
            // returns the copy.
            copies[value] = copy;

            for (var at = 0; at < source.Length; at++)
                copy.SetValue(Copy(source.GetValue(at), copies), at);

            return copy;
        }

        // This skips constructors, so every field's value comes only from the loop below.
        var result = RuntimeHelpers.GetUninitializedObject(type);
        if (!type.IsValueType)
            copies[value] = result;

        // DeclaredOnly and the base-type walk together reach each private field of the bases
        // exactly once.
        for (var at = type; at != null && at != typeof(object) && at != typeof(ValueType); at = at.BaseType)
        {
            foreach (var field in at.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                field.SetValue(result, Copy(field.GetValue(value), copies));
        }

        return result;
    }
}
