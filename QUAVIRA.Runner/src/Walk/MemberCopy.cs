using System.Reflection;

namespace QUAVIRA.Runner.Walk;

/// <summary>Overwrites every public settable member of a party member with another's
/// value. Arrays of the same length are copied element by element into the
/// target's own arrays, so their backings are kept.</summary>
internal static class MemberCopy
{
    public static void Into(QUAVIRA.Core.Characters.PartyMember from, QUAVIRA.Core.Characters.PartyMember to)
    {
        // Public fields come first, then public readable non-indexed properties. Read-only members
        // still get their matching arrays' contents copied.
        foreach (var field in typeof(QUAVIRA.Core.Characters.PartyMember).GetFields(BindingFlags.Public | BindingFlags.Instance))
        {
            Take(field.GetValue(from), field.GetValue(to), value => field.SetValue(to, value), field.IsInitOnly);
        }
        foreach (var property in typeof(QUAVIRA.Core.Characters.PartyMember).GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.CanRead && p.GetIndexParameters().Length == 0))
        {
            Take(property.GetValue(from), property.GetValue(to), value => property.SetValue(to, value), !property.CanWrite);
        }
    }

    private static void Take(object? value, object? into, Action<object?> set, bool readOnly)
    {
        // Only rank-1 arrays of equal length are copied into the target's own array. Other values,
        // including null or a different length, are assigned whole, unless the member is
        // read-only.
        if (value is Array array && into is Array target && array.Length == target.Length
            && array.Rank == 1)
        {
            // Elements that are value types or strings are copied in one call. Any other element
            // type goes element by element.
            if (array.GetType().GetElementType()!.IsValueType
                || array.GetType().GetElementType() == typeof(string))
            {
                Array.Copy(array, target, array.Length);
                return;
            }
            for (var index = 0; index < array.Length; index++)
            {
                TakeItem(array.GetValue(index), target, index);
            }
            return;
        }
        // A read-only member that isn't a matching array keeps the target's value.
        if (!readOnly) set(value);
    }

    /// <summary>Element-wise: an element of the same reference type gets the
    /// source element's writable fields copied into it and keeps its place;
    /// any other element is replaced.</summary>
    private static void TakeItem(object? value, Array target, int index)
    {
        var into = target.GetValue(index);
        // When either element is null, the runtime types differ, or the element is a value type,
        // the source element replaces the target's.
        if (value == null || into == null || into.GetType() != value.GetType()
            || value.GetType().IsValueType)
        {
            target.SetValue(value, index);
            return;
        }
        // Public and non-public fields are copied, except init-only ones. Reference fields end up
        // shared with the source element, not copied deeply.
        foreach (var field in value.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic))
        {
            if (!field.IsInitOnly) field.SetValue(into, field.GetValue(value));
        }
    }
}
