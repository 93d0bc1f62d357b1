/*
 * Numbers four cue actions in a byte, with Play at 0.
 */
namespace QUAVIRA.Core.Sound;

public enum CueAction : byte
{
    Play = 0,
    Stop = 1,
    Level = 2,
    StopAll = 3,
}
