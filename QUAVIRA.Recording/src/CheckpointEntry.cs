namespace QUAVIRA.Recording;

/// <summary>
/// A digest of the engine's state at this point in the tape. A replay compares its own digest at every checkpoint, so
/// the first line where the two diverge pins down where the engines parted company.
/// </summary>
/// <remarks>
/// The cursor is the frame number, which the engine embodies at its presentation: the same number whatever
/// the clock does between frames.
/// </remarks>
public sealed record CheckpointEntry(long Frames, ulong Hash) : TapeEntry;
