using QUAVIRA.Core.Collision;
using QUAVIRA.Core.Particles;

namespace QUAVIRA.Core.SpellAnimation;

/// <summary>
/// A fireball's trail: a fire emitter raised above the held point, set
/// back along the direction, then dropped a little.
/// </summary>
public sealed class FireballTrail
{
    private IEffectSeams seams;

    private const int FireType = 19;
    private const int FireSet = 88;
    private const double Raise = 512d;
    private const float Drop = -200f;
    private const float Back = 768f;

    public FireballTrail(IEffectSeams seams)
    {
        this.seams = seams;
    }

    /// <summary>
    /// Starts the trail's emitter and returns its id.
    /// </summary>
    public int Start(Vec3 place, Vec3 direction)
    {
        // For example, place (0,0,0) with direction (0,0,1) is raised to (0,512,0), set back to
        // (0,512,−768), then dropped to (0,312,−768).
        Vec3 up = place;
        up.Y = (float)(place.Y + Raise);
        // The set-back scales direction by 768, so a non-unit direction changes the distance.
        Vec3 start = VectorMath.Delta(
            VectorMath.Scale(direction, Back), up);
        Vec3 low = start;
        low.Y = (float)(start.Y + (double)Drop);

        return seams.Emit(
            new EmitterStart(
                FireType,
                FireSet,
                -1,
                -1,
                (EmitterFlags)0,
                1f),
            low,
            default(Vec3));
    }
}
