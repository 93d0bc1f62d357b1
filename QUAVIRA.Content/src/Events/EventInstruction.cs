/*
 * One decoded instruction; Target is null unless it is queued or a jump opcode.
 */
namespace QUAVIRA.Content.Events;

public sealed record EventInstruction(int Offset, int Opcode, bool Queued, IReadOnlyList<short> Operands,
    int? Target);
