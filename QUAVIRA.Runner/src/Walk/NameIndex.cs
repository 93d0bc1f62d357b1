using System.Collections;

namespace QUAVIRA.Runner.Walk;

/// <summary>Names fixed when the level loads, each known by its place: a copy, so names the source gains later
/// take no index here.</summary>
public sealed class NameIndex<T>(IEnumerable<T> names) : IReadOnlyList<T>
{
    private readonly T[] _names = [.. names];

    public int Count => _names.Length;

    public T this[int index] => _names[index];

    public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)_names).GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
