/*
 * One queued sound command with its voice, source, level, pan and mix category.
 */
namespace QUAVIRA.Core.Sound;

public readonly record struct SoundCue(CueAction Action, int Voice, int Sound, string? SpeechFile,
    int Volume, int Pan, bool Looping, CueVolume Heard);
