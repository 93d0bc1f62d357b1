/*
 * Declares one call that animates a given effect.
 */
namespace QUAVIRA.Core.SpellAnimation;

public interface IEffectAnimator
{
    void Animate(Effect effect);
}
