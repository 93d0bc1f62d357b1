namespace QUAVIRA.Recording;

/// <summary>The kinds of value a tape carries.</summary>
public enum TapeKind : byte
{
    /// <summary>One sample of the world's own clock.</summary>
    Clock = 1,
    /// <summary>The wall-clock values by which frames are paced.</summary>
    Now = 2,
    /// <summary>Where a walk starts.</summary>
    WalkStart = 3,
    /// <summary>One frame <i>painted</i>, with the frame clock's time at which it drew.</summary>
    Frame = 4,
    /// <summary>A note on the session.</summary>
    Note = 5,
    /// <summary>A checkpoint in the session.</summary>
    Checkpoint = 6,
}
