/*
 * Immutable positional record holding a snapshot of one character's numeric state, with three
 * extra init-only properties set outside the constructor.
 */
namespace QUAVIRA.Content.Saves;

public sealed record SavedManRecord(
    short HitPoints, short MaxHitPoints, short DeathState,
    IReadOnlyList<int> Afflictions,
    ushort Action, short ActionArg, short Gait, uint PhaseClock,
    int ObjectFrame,
    short AnimSeq, short AnimSeqBack, float RiseLimit, int SinkClock, int FallStart,
    float MoveBudget,
    short EnchantCount, IReadOnlyList<int>? EnchantTime,
    byte FadeMode, byte FadeLevel, sbyte FadeDirection, byte FadeTarget, short FadePeriod, short FadeClock,
    int Air, int AirMax, int AirClock)
{
    /// <summary>
    /// Not a constructor parameter, so it stays null unless set in an object initializer.
    /// </summary>
    public SavedManFight? Fight { get; init; }

    /// <summary>
    /// Defaults to zero when the initializer omits it.
    /// </summary>
    public short Breath { get; init; }

    public short BreathMax { get; init; }
}
