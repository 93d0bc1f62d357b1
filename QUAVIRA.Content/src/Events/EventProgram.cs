namespace QUAVIRA.Content.Events;

/// <summary>
/// An event program: the bytecode of EVENTS.COD decoded and split into one routine per
/// registration. A routine runs from the start of its own code to the next higher code
/// offset of any registration, or to the end of the code.
/// </summary>
public sealed record EventProgram(IReadOnlyList<EventRoutine> Routines)
{
    private const int HeaderSize = 4;

    // An instruction whose high bit is set also carries a queued flag and a target.
    private const ushort QueuedBit = 0x8000;

    public static EventProgram Parse(EventDeclarations declarations, ReadOnlyMemory<byte> code)
    {
        // Routines are bounded by the next higher code offset among all registrations;
        // the last one runs to the end of the code.
        var boundaries = declarations.Events.Select(e => e.CodeOffset).Distinct().Order().ToList();
        var routines = new List<EventRoutine>();
        // Routines come out in declaration order, not offset order.
        foreach (var declaration in declarations.Events)
        {
            // The comparison is strict, so registrations sharing an offset decode the same range
            // instead of ending at themselves. Offsets 0, 40, 40, 90 in 120 bytes give 0..40,
            // 40..90 twice, then 90..120.
            int end = boundaries.Where(s => s > declaration.CodeOffset).DefaultIfEmpty(code.Length).First();
            routines.Add(new EventRoutine(declaration, DecodeRange(
                code, declaration.Name, declaration.CodeOffset, end)));
        }
        return new EventProgram(routines);
    }

    private static List<EventInstruction> DecodeRange(ReadOnlyMemory<byte> code, string name, int start, int end)
    {
        var reader = new ByteReader(code, "EVENTS.COD routine " + name);
        // The range is checked before seeking. An empty range (start equal to end) yields no
        // instructions.
        if (start < 0 || end > code.Length || start > end)
        {
            throw reader.Fail($"routine range {start}..{end} lies outside the code ({code.Length} bytes)");
        }
        reader.Seek(start);

        var instructions = new List<EventInstruction>();
        while (reader.Position < end)
        {
            int offset = reader.Position;
            // Layout: 2-byte word, 2-byte operand count, count 16-bit operands, then an optional
            // 4-byte target. Three operands plus a target take 4 + 6 + 4 = 14 bytes.
            ushort word = reader.ReadUInt16();
            short count = reader.ReadInt16();
            // Rejects negative counts and operands that would run past the routine end, not just
            // past the code.
            if (count < 0 || reader.Position + 2 * count > end)
            {
                throw reader.Fail($"instruction at {offset} has {count} operands and does not fit its routine");
            }
            bool queued = (word & QueuedBit) != 0;
            // The queued bit is stripped, so 0x8003 decodes as opcode 3, queued.
            int opcode = word & ~QueuedBit;
            var operands = new short[count];
            for (int i = 0; i < count; i++)
            {
                operands[i] = reader.ReadInt16();
            }
            // The 32-bit target is present on queued instructions and on the few
            // opcodes that name a jump destination in it.
            int? target = null;
            if (queued || HasJumpTarget(opcode))
            {
                // The target must also fit inside this routine.
                if (reader.Position + 4 > end)
                    throw reader.Fail($"instruction at {offset} lacks its 4-byte target");
                target = reader.ReadInt32();
            }
            instructions.Add(new EventInstruction(offset, opcode, queued, operands, target));
        }
        return instructions;
    }

    // Opcodes that keep a jump destination in their extra 32-bit slot.
    private static bool HasJumpTarget(int opcode) => opcode is
        3 or 4 or 5 or 6 or 7 or 30 or 35 or 36 or 43 or 44 or 47
        or 50 or 51 or 60 or 67 or 81 or 85;
}
