namespace QUAVIRA.Runner.Replay;

/// <summary>What a <see cref="RecordedCommand"/> does: move the cursor to A, B, or put key or button A down or up.</summary>
public enum RecordedCommandKind
{
    Move,
    Down,
    Up,
}
