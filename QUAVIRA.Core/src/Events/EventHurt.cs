namespace QUAVIRA.Core.Events;

/// The two results HURT hands its caller (deed.c:2728-2741).
public readonly record struct EventHurt(bool Hurt, bool MadeLine);
