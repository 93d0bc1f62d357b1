/*
 * Numbers four cue volume channels in a byte, with Effect at 0.
 */
namespace QUAVIRA.Core.Sound;

public enum CueVolume : byte
{
    Effect = 0,
    Speech = 1,
    Ambient = 2,
    Interface = 3,
}
