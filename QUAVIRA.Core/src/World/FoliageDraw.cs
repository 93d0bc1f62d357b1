namespace QUAVIRA.Core.World;

/// <summary>
/// The foliage draws made at level load: <see cref="Records"/> draws, each picking one
/// of <see cref="Kinds"/> object kinds.
/// </summary>
public readonly record struct FoliageDraw(int Records, int Kinds);
