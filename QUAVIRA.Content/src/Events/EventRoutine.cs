/*
 * Pairs a registration with the instructions decoded from its offset to the next.
 */
namespace QUAVIRA.Content.Events;

public sealed record EventRoutine(EventDeclaration Declaration, IReadOnlyList<EventInstruction> Instructions);
