namespace QUAVIRA.Core.Events;

/// One map fountain (globals.h:473-485) - a field layout with no behaviour.
public sealed class Fountain
{
    public const int Effects = 11;

    public int Object;

    /// Which of the eleven effects it can do, bit n for effect n
    /// (see FountainRules).
    public int EffectBits;

    /// <summary>
    /// Power is both the dice count and the bonus of the effect roll, and it is also the poison
    /// strength.
    /// </summary>
    public short Power;

    /// Game minutes one drink costs a member (globals.h:483).
    public int Rest;

    /// Per member countdown, in minutes (globals.h:484).
    public int[] Timer { get; } = new int[6];
}
