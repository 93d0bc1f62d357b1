namespace QUAVIRA.Core.SpellAnimation;

/// <summary>
/// These are single-bit values. 0x10, between DrawnLast and EndsAtTargetPlane, marks a queued start
/// whose target is a prop rather than a creature.
/// </summary>
public static class EffectFlags
{
    public const int NoCollide = 1;
    public const int LostTrack = 2;
    public const int PassesLevel = 4;
    public const int DrawnLast = 8;
    public const int TargetsObject = 0x10;
    public const int EndsAtTargetPlane = 0x20;
}
