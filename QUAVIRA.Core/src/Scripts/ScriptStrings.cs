namespace QUAVIRA.Core.Scripts;

/// <summary>
/// A decoded dialogue's string pool, indexed as the interpreter reads it.
///
/// An absent entry is empty: every string operator's first act on a null pointer is the emit,
/// which emits nothing.
/// </summary>
public sealed class ScriptStrings
{
    /// <summary>The pool, absent entries already empty.</summary>
    public ScriptStrings(System.Collections.Generic.IReadOnlyList<byte[]> strings) => _strings = strings;

    /// <summary>
    /// Set once by the constructor. Holes arrive as empty entries, so readers emit nothing for them
    /// without a null check.
    /// </summary>
    private System.Collections.Generic.IReadOnlyList<byte[]> _strings;

    /// <summary>One past the last index; holes count.</summary>
    public int Count => _strings.Count;

    /// <summary>One entry.</summary>
    public byte[] this[int index] => _strings[index];

    /// <summary>The empty pool.</summary>
    public static ScriptStrings Empty { get; } = new(System.Array.Empty<byte[]>());
}
