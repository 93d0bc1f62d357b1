namespace QUAVIRA.Core.SpellAnimation;

/// <summary>How an effect is drawn.</summary>
/// <param name="Model">The archetype.</param>
/// <param name="Collapsing">Whether the model frames run last→first.</param>
/// <param name="SeeThrough">A see-through ramp percentage; <c>0</c> for
/// none.</param>
public readonly record struct EffectLook(EffectModelKind Model, bool Collapsing, int SeeThrough = 0);
