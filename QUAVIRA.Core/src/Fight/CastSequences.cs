using System;
using System.Collections.Generic;
using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.Physics;

namespace QUAVIRA.Core.Fight;

/// <summary>
/// Picks which canonical anim index a caster plays for a given cast,
/// with per-model fallback when a model doesn't define the canonical
/// entry.
///
/// <see cref="Requested"/> maps each skill to the canonical cast index.
/// <see cref="Find"/> walks a per-index fallback ladder, then the cast
/// range, and finally falls back to <see cref="AnimationChoices.Ready"/>.
/// The final <see cref="Pose"/> hook substitutes poses for flags (e.g. swim).
/// </summary>
public static class CastSequences
{
    private const int Cast = 100;
    private const int RaisedCast = 102;
    private const int LowCast = 103;
    private const int Breath = 150;
    private const int OtherBreath = 115;
    private const int Ready = 47;

    private const int DeadCaster = 0x20000000;
    private const int Submerged = 0x4000000;
    private const int Knockdown = 8;

    private const int HoverCast = 175;
    private const int HoverIdle = 147;
    private const int Swim = 135;
    private const int Jump = 190;

    /// <summary>
    /// Canonical cast index for a given skill.
    /// </summary>
    /// <param name="caster">Cast origin; its <c>CorpseTurn</c> drives the variant lookup.</param>
    /// <param name="model">Caster model consulted for pose substitution (swim).</param>
    /// <param name="spell">Skill index requested by the host.</param>
    /// <param name="spells">Spell table indexed by <paramref name="spell"/> for the data-driven path.</param>
    public static int Requested(Creature caster, ModelAnimations? model, int spell, IReadOnlyList<SpellFacts> spells) =>
        spell switch
        {
            1000 or 1001 or 1003 or 1004 or 1006
                or 1015 or 1018 or 1021 or 1022 or 1023
                or 1024 or 1028 or 1029 or 1032 or 1035 => Pose(caster, model, Breath, true),
            1002 or 1025 or 1036 => Pose(caster, model, OtherBreath, true),
            1010 or 1011 => 0,
            1013 or 1045 => RaisedCast,
            1034 => caster.CorpseTurn switch
            {
                1 => Pose(caster, model, 220, true),
                2 => Pose(caster, model, 225, true),
                _ => Pose(caster, model, Breath, true),
            },
            _ => spell < 1000
                ? spells[spell].CastAnimation
                : Cast,
        };

    /// <summary>
    /// Caller's per-model fallback chain. Returns the first anim index
    /// the bound model actually defines.
    /// </summary>
    /// <param name="caster">Cast origin; consulted by <see cref="AnimationChoices.Ready"/> on fallback.</param>
    /// <param name="model">Caster's bound model; <c>IsLoaded</c> drives the per-pose fallback chain.</param>
    /// <param name="asked">Anim index requested by <see cref="Requested"/> or upstream caller.</param>
    public static int Find(Creature caster, ModelAnimations? model, int asked)
    {
        // A null model fails every IsLoaded check, so the caster ends at the Ready fallback.
        if (model?.IsLoaded(asked) is true)
        {
            // Poses found here pass breath as false, so a knocked-down caster is switched to Jump
            // even for a breath index.
            return Pose(caster, model, asked, false);
        }

        // Cast tries Breath, then OtherBreath. RaisedCast and LowCast fall back to each other, and
        // the two breath indices do the same.
        ReadOnlySpan<int> ladder = asked switch
        {
            Cast => [Breath, OtherBreath],
            101 or RaisedCast => [LowCast],
            LowCast => [RaisedCast],
            Breath => [OtherBreath],
            OtherBreath => [Breath],
            _ => [],
        };

        foreach (int next in ladder)
        {
            if (model?.IsLoaded(next) is true)
            {
                return Pose(caster, model, next, false);
            }
        }

        // The ladder found nothing, so try 100 to 103 in ascending order, including 101, which has
        // no named constant.
        for (int i = Cast; i <= LowCast; i++)
        {
            if (model?.IsLoaded(i) is true)
            {
                return Pose(caster, model, i, false);
            }
        }

        return AnimationChoices.Ready(caster, model, Ready);
    }

    /// <summary>
    /// Dead casters always get 0, ahead of every other rule. A submerged, hovering caster gets the
    /// hover pose, then Swim, and only otherwise the asked index. A knocked-down caster gets Jump
    /// unless breath is set.
    /// </summary>
    private static int Pose(Creature caster, ModelAnimations? model, int asked, bool breath)
    {
        if ((caster.AiFlags & DeadCaster) != 0)
        {
            return 0;
        }

        // While submerged and hovering the creature swims: prefer the
        // swim cast (breathing) or swim idle pose, then the plain swim pose.
        if ((caster.AiFlags & Submerged) != 0 && (caster.Flags & MoveFlags.Hover) != 0)
        {
            int hover = breath ? HoverCast : HoverIdle;
            // If neither swim pose is loaded, the normal dead and knockdown rules decide the pose.
            if (model?.IsLoaded(hover) is true)
            {
                return hover;
            }

            if (model?.IsLoaded(Swim) is true)
            {
                return Swim;
            }
        }

        // Breath casts keep their index through a knockdown.
        if (breath || (caster.AiFlags & Knockdown) == 0)
        {
            return asked;
        }

        return Jump;
    }
}
