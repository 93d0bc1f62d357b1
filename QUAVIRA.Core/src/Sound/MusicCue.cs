namespace QUAVIRA.Core.Sound;

/// <summary>
/// A cue to the music's host: stop the current track or play the given one.
/// </summary>
public readonly record struct MusicCue(MusicCueAction Action, int Track);
