using QUAVIRA.HostApi;

namespace QUAVIRA.Recording;

/// <summary>
/// One record of a recording's session tape.
/// </summary>
public abstract record TapeEntry;

/// <summary>
/// A value the host's clock gave.
/// </summary>
public sealed record ClockEntry(uint Value) : TapeEntry;

/// <summary>
/// The wall clock the host gave, in ticks.
/// </summary>
public sealed record NowEntry(long Ticks) : TapeEntry;

/// <summary>
/// Announces the start of a new walk of the story, before any of its frames.
/// </summary>
/// <param name="Save">The name of the save the walk starts from among the
/// recording's files, or empty when there is none or it was left out.</param>
/// <param name="Settings">The name of the settings file kept for this start.</param>
/// <param name="ShowsLoading">Whether the loading bar is shown.</param>
public sealed record WalkStartEntry(string Save, string Settings, bool ShowsLoading) : TapeEntry;

/// <summary>
/// One frame's input.
/// </summary>
public sealed record FrameEntry(FrameInput Input) : TapeEntry;

/// <summary>
/// A remark with no bearing on anything that can be replayed.
/// </summary>
public sealed record NoteEntry(string Text) : TapeEntry;
