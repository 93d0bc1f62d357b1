namespace QUAVIRA.Content.Records;

/// <summary>A record file parsed into its records, their number shifted to base one.</summary>
public sealed record RecordTable<T>(ReadOnlyMemory<byte> Header, IReadOnlyList<T> Records)
{
    /// <summary>The record with the given number, counted from one.</summary>
    public T this[int number] => Records[number - 1];
}
