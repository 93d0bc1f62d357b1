namespace QUAVIRA.Core.Physics;

/// <summary>Clip_move's behaviour switches.</summary>
public readonly record struct ClipOptions(
    bool SlopeCorrect = false,
    bool FakePlane = false,
    bool SpecialHit = false);
