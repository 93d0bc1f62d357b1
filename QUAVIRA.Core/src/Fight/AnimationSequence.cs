namespace QUAVIRA.Core.Fight;

/// <summary>
/// One animation sequence: frames <see cref="First"/>...<see cref="Last"/> with
/// the frame the sequence <see cref="Action"/>s on.
/// </summary>
public readonly record struct AnimationSequence(ushort First, ushort Last, ushort Action);
