using System.Text;
using QUAVIRA.Content.Records;

namespace QUAVIRA.Content.Events;

/// <summary>One of the declared events.</summary>
/// <param name="Name">The <c>.DCL</c> name, unpadded.</param>
/// <param name="CodeOffset">The event's entry point, a byte offset into <c>EVENTS.COD</c>.</param>
/// <param name="ParameterCount">How many parameters it takes.</param>
/// <param name="ParameterNames">The parameter names, in order.</param>
/// <param name="Description">The description text (empty where there is none).</param>
public sealed record EventDeclaration(
    string Name,
    int CodeOffset,
    int ParameterCount,
    IReadOnlyList<string> ParameterNames,
    string Description);

/// <summary>
/// The events a story file may call — <c>EVENTS.DCL</c>.
/// </summary>
/// <remarks>
/// <para>
/// After the event count come three 1024-slot parallel arrays and the names:
/// int32 code offsets, 42-byte zero-padded names, int32 offsets into the
/// 2048-slot parameter name table, and int32 parameter counts.
/// </para>
/// <para>
/// An optional editor part may follow: 1024 int32 offsets into a pool of
/// zero-terminated descriptions, the pool's length and bytes, a parameter name
/// count and 2048 42-byte parameter names.
/// </para>
/// </remarks>
public sealed record EventDeclarations(IReadOnlyList<EventDeclaration> Events)
{
    private const int Capacity = 1024;

    /// <summary>The size of a zero-padded name.</summary>
    private const int NameSize = 42;

    /// <summary>The number of parameter name slots.</summary>
    private const int ParameterNameCapacity = 2048;

    /// <summary>
    /// Parses <c>EVENTS.DCL</c>.
    /// </summary>
    /// <exception cref="ContentFormatException">A count, offset or pool is out of range.</exception>
    public static EventDeclarations Parse(ReadOnlyMemory<byte> file)
    {
        var B = new ByteReader(file, "EVENTS.DCL");
        int Count = B.ReadInt32();
        // A count of 0 is valid. All 1024 slots are still read below.
        if (Count is < 0 or > Capacity)
            throw B.Fail($"{Count} declared events (at most {Capacity})");

        // Every array holds the full 1024 slots whatever the count, so each later section starts
        // at a fixed position.
        int[] CodeOffsets = FixedRecordFile.ReadInt32s(B, Capacity);
        var Names = new string[Capacity];
        for (int I = 0; I < Capacity; I++) Names[I] = B.ReadFixedString(NameSize);
        int[] NameOffsets = FixedRecordFile.ReadInt32s(B, Capacity);
        int[] ParameterCounts = FixedRecordFile.ReadInt32s(B, Capacity);

        // The descriptions and parameter names are an optional tail; a file
        // without it simply ends, leaving them empty.
        bool HasEditorPart = B.Remaining > 0;
        var Descriptions = new string[Capacity];
        var ParameterNames = new string[ParameterNameCapacity];
        // Without the editor part both arrays stay null. The ?? "" below turns that into empty
        // text.
        if (HasEditorPart) ReadEditorPart(B, Descriptions, ParameterNames);

        var Events = new EventDeclaration[Count];
        for (int I = 0; I < Count; I++)
        {
            var Names2 = new string[ParameterCounts[I]];
            for (int J = 0; J < Names2.Length; J++)
            {
                int Index = NameOffsets[I] + J;
                // A name slot outside the 2048-entry table gives an empty name rather than an
                // error. For example, offset 10 with count 3 reads slots 10, 11 and 12.
                Names2[J] = Index is >= 0 and < ParameterNameCapacity ? ParameterNames[Index] ?? "" : "";
            }

            Events[I] = new(Names[I], CodeOffsets[I], ParameterCounts[I], Names2, Descriptions[I] ?? "");
        }

        return new EventDeclarations(Events);
    }

    private static void ReadEditorPart(ByteReader r, string[] descriptions, string[] parameterNames)
    {
        int[] offsets = FixedRecordFile.ReadInt32s(r, Capacity);
        int poolLength = r.ReadInt32();
        // The pool must fit in what is left of the file, so a negative or oversized length fails
        // here.
        if (poolLength < 0 || poolLength > r.Remaining) throw r.Fail($"description pool of {poolLength} bytes runs past the end");
        var pool = r.Take(poolLength);
        for (int I = 0; I < Capacity; I++)
        {
            int o = offsets[I];
            // An offset outside the pool leaves that description null, which later becomes empty.
            if (o < 0 || o >= pool.Length) continue;
            var rest = pool.Slice(o);
            int zero = rest.IndexOf((byte)0);
            // A description with no terminator runs to the end of the pool.
            descriptions[I] = Encoding.ASCII.GetString(zero < 0 ? rest : rest.Slice(0, zero));
        }

        int parameterCount = r.ReadInt32();
        if (parameterCount is < 0 or > ParameterNameCapacity) throw r.Fail($"{parameterCount} parameter names (at most {ParameterNameCapacity})");
        // All 2048 slots are read whatever the count, because the table has a fixed size.
        for (int I = 0; I < ParameterNameCapacity; I++) parameterNames[I] = r.ReadFixedString(NameSize);
        // The editor part must end the file exactly.
        if (r.Remaining != 0) throw r.Fail($"{r.Remaining} bytes after the editor part");
    }
}
