namespace QUAVIRA.Core.Events;

/// One sctlang instruction as the table interpreter reads it
/// (scenarios.c:846-1257) - the opcode, its operands and whether it sets the
/// program counter rather than running.
public sealed record EventInstruction(int Opcode,
                                      IReadOnlyList<int> Operands,
                                      int Who,
                                      bool Jumps);
