/*
 * Numbers music cue actions in a byte, with None at 0.
 */
namespace QUAVIRA.Core.Sound;

public enum MusicCueAction : byte
{
    None = 0,
    Play = 1,
    Stop = 2,
}
