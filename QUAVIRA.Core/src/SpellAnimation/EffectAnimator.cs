/*
 * Routes one frame of an effect to the handler for its Animation value. Framed looks, moving
 * projectiles, beams, model shapes, fields, plasma and bubbles each go to their own collaborator,
 * and Elsewhere goes out through the seams. The effect table's Authority is read once per call and
 * handed to the handlers that take it, so all of them see the same value for that call. Values the
 * switch does not list fall through with no work.
 */
namespace QUAVIRA.Core.SpellAnimation;

/// <summary>
/// One frame of an effect, by what it animates.
/// </summary>
public sealed class EffectAnimator : IEffectAnimator
{
    /// <summary>
    /// Each collaborator is stored as passed, with no null check. A missing one only fails when an
    /// effect whose Animation routes to it is animated.
    /// </summary>
    private readonly EffectTable _effects;
    private readonly FramedEffects _framed;
    private readonly MovingEffects _moving;
    private readonly BeamEffects _beams;
    private readonly ModelEffects _models;
    private readonly FieldEffects _fields;
    private readonly PlasmaEffects _plasmas;
    private readonly BubbleEffects _bubbles;
    /// <summary>
    /// Used only for animations handled outside this set of collaborators.
    /// </summary>
    private readonly IEffectSeams _seams;

    public EffectAnimator(EffectTable effects, FramedEffects framed, MovingEffects moving, BeamEffects beams, ModelEffects models, FieldEffects fields, PlasmaEffects plasmas, BubbleEffects bubbles, IEffectSeams seams)
    {
        _effects = effects;
        _framed = framed;
        _moving = moving;
        _beams = beams;
        _models = models;
        _fields = fields;
        _plasmas = plasmas;
        _bubbles = bubbles;
        _seams = seams;
    }

    /// <summary>Runs the animation the effect names.</summary>
    public void Animate(Effect e)
    {
        // Read before the switch, even for cases that ignore it.
        var authority = _effects.Authority;
        switch (e.Animation)
        {
            // Framed explosions, blood and dispel take only the effect; Blind and Freeze also take
            // the authority.
            case EffectAnimation.FlameExplosion:
                _framed.FlameExplosion(e);
                break;
            case EffectAnimation.FireballExplosion:
                _framed.FireballExplosion(e);
                break;
            case EffectAnimation.StarExplosion:
                _framed.StarExplosion(e);
                break;
            case EffectAnimation.EarthExplosion:
                _framed.EarthExplosion(e);
                break;
            case EffectAnimation.RockStormExplosion:
                _framed.RockStormExplosion(e);
                break;
            case EffectAnimation.IceStormExplosion:
                _framed.IceStormExplosion(e);
                break;
            case EffectAnimation.BloodBathExplosion:
                _framed.BloodBathExplosion(e);
                break;
            case EffectAnimation.Blood:
                _framed.Blood(e);
                break;
            case EffectAnimation.Dispel:
                _framed.Dispel(e);
                break;
            case EffectAnimation.Blind:
                _framed.Blind(e, authority);
                break;
            case EffectAnimation.Freeze:
                _framed.Freeze(e, authority);
                break;
            case EffectAnimation.Butterflies:
                // Butterflies is static on FramedEffects, so this case does not use the injected
                // instance.
                FramedEffects.Butterflies(e);
                break;
            case EffectAnimation.ExplodingModel:
                _framed.ExplodingModel(e);
                break;
            case EffectAnimation.MagicShield:
                _framed.MagicShield(e);
                break;
            case EffectAnimation.TwistedMaster:
                _framed.TwistedMaster(e);
                break;
            // Every projectile-style animation goes to the moving set and takes only the effect.
            case EffectAnimation.MagicMissile:
                _moving.MagicMissile(e);
                break;
            case EffectAnimation.Burn:
                _moving.Burn(e);
                break;
            case EffectAnimation.Fist:
                _moving.Fist(e);
                break;
            case EffectAnimation.Skull:
                _moving.Skull(e);
                break;
            case EffectAnimation.Sphere:
                _moving.Sphere(e);
                break;
            case EffectAnimation.Sparkball:
                _moving.Sparkball(e);
                break;
            case EffectAnimation.Spikeball:
                _moving.Spikeball(e);
                break;
            case EffectAnimation.Eyeball:
                _moving.Eyeball(e);
                break;
            case EffectAnimation.Light:
                _moving.Light(e);
                break;
            case EffectAnimation.Nuke:
                _moving.Nuke(e);
                break;
            case EffectAnimation.Vomit:
                _moving.Vomit(e);
                break;
            case EffectAnimation.ParticleCloud:
                _moving.ParticleCloud(e);
                break;
            case EffectAnimation.GasBall:
                _moving.GasBall(e);
                break;
            case EffectAnimation.Cylinder:
                _moving.Cylinder(e);
                break;
            // Lightning, Zap, Flare and Portal take the authority; LightBeam and Scream do not.
            case EffectAnimation.Lightning:
                _beams.Lightning(e, authority);
                break;
            case EffectAnimation.Zap:
                _beams.Zap(e, authority);
                break;
            case EffectAnimation.LightBeam:
                _beams.LightBeam(e);
                break;
            case EffectAnimation.Flare:
                _beams.Flare(e, authority);
                break;
            case EffectAnimation.Portal:
                _beams.Portal(e, authority);
                break;
            case EffectAnimation.Scream:
                _beams.Scream(e);
                break;
            // Model-shape animations take only the effect.
            case EffectAnimation.BlessCross:
                _models.BlessCross(e);
                break;
            case EffectAnimation.Circle:
                _models.Circle(e);
                break;
            case EffectAnimation.Uncircle:
                _models.Uncircle(e);
                break;
            case EffectAnimation.Collapse:
                _models.Collapse(e);
                break;
            // Every field animation takes the authority.
            case EffectAnimation.FireWall:
                _fields.FireWall(e, authority);
                break;
            case EffectAnimation.FireDrop:
                _fields.FireDrop(e, authority);
                break;
            case EffectAnimation.Swarm:
                _fields.Swarm(e, authority);
                break;
            case EffectAnimation.Pixie:
                _fields.Pixie(e, authority);
                break;
            case EffectAnimation.Vortex:
                _fields.Vortex(e, authority);
                break;
            // Plasma and bubbles each run their own pool's Animate.
            case EffectAnimation.Plasma:
                _plasmas.Animate(e);
                break;
            // BubbleEffects.Animate uses e.Extra as its bubble-set index. It sets e.State to 2
            // once the set is empty, and to 0 otherwise.
            case EffectAnimation.Bubbles:
                _bubbles.Animate(e);
                break;
            // Anything animated elsewhere is handed to the seams with the effect alone.
            case EffectAnimation.Elsewhere:
                _seams.AnimateElsewhere(e);
                break;
        }
    }
}
