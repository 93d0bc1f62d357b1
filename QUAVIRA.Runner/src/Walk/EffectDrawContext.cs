using QUAVIRA.Core.Composition;
using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.SpellAnimation;

namespace QUAVIRA.Runner.Walk;

/// <summary>
/// What drawing one effect element needs that the element itself does not carry:
/// the picture of each sprite set, the master picture's dimensions, the game's creature
/// table, the effect view, and the game's plasmas. <see cref="SetPicture"/> maps a
/// sprite set to its <see cref="EffectSetPicture"/>.
/// </summary>
public sealed record EffectDrawContext(
    Func<int, EffectSetPicture> SetPicture,
    (int Width, int Height) MasterSize,
    CreatureTable Creatures,
    EffectView View,
    IReadOnlyList<PlasmaBitmap> Plasmas)
{
    /// <summary>Gathers the context from the walk's effect composition.</summary>
    public static EffectDrawContext Of(WalkEffects effects) =>
        new(effects.Seams.SetPicture, effects.Seams.MasterPicture,
            effects.Creatures, effects.Drawn.View, effects.Table.Plasmas);
}
