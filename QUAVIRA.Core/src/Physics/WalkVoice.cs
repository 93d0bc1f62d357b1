using System;
using System.Collections.Generic;

namespace QUAVIRA.Core.Physics;

/// <summary>
/// A walking creature's voice: the sound kinds it uses, and the idle and
/// growl sounds picked for it.
/// </summary>
public sealed class WalkVoice
{
    /// <summary>
    /// This is empty, never null, until it is set at init.
    /// </summary>
    public IReadOnlyList<VoiceSounds> Kinds { get; init; } = Array.Empty<VoiceSounds>();

    public int Idle;
    public int Growl;
}
