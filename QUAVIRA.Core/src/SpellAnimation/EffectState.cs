/*
 * Holds three effect states as ints: Alive 0, Hit 1, Destroy 2.
 */
namespace QUAVIRA.Core.SpellAnimation;

public static class EffectState
{
    public const int Alive = 0;
    public const int Hit = 1;
    public const int Destroy = 2;
}
