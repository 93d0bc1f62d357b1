/*
 * Per-particle helpers for an Emitter. NextStages moves a particle through its three timed stages,
 * and SetOpacity turns the stage and StageTime it leaves into a 0–255 opacity. Fall gives a
 * gravity drop that grows with the square of age. SetTurningPlace positions particles that circle
 * the emitter.
 */
using QUAVIRA.Core.Collision;

namespace QUAVIRA.Core.Particles;

/// <summary>
/// Shared per-particle behaviours.
/// </summary>
internal static class ParticleSteps
{
    /// <summary>Advances past every stage whose end time has already gone by.</summary>
    internal static void NextStages(Emitter e, Particle p)
    {
        // Each pass adds the current stage's duration to StageTime. The loop stops at the first
        // stage where the X87.Below test holds; otherwise Stage runs past 2 and ends at 3, which
        // SetOpacity maps to opacity 0.
        while (p.Stage <= 2)
        {
            p.StageTime += e.StageTimes[p.Stage];
            if (X87.Below(0.0, p.StageTime))
            {
                return;
            }

            p.Stage++;
        }
    }

    /// <summary>D = G·100·A²·T.</summary>
    internal static double Fall(Emitter e, Particle p, float seconds) =>
        e.Gravity * 100.0 * p.Age * (double)p.Age * seconds;

    /// <summary>Linear fade-in/fade-out over the stages, ×255 chopped.</summary>
    internal static void SetOpacity(Emitter e, Particle p)
    {
        float fraction;
        if (p.Stage == 0)
        {
            // Fade-in example: StageTimes[0] of 0.25 and StageTime of 0.05 give 1 − 0.2 = 0.8, so
            // 0.8 × 255 = 204 is passed to X87.Chop.
            fraction = (float)(1.0 - p.StageTime / (double)e.StageTimes[0]);
        }
        else if (p.Stage == 1)
        {
            fraction = 1f;
        }
        else if (p.Stage == 2)
        {
            fraction = (float)(p.StageTime / (double)e.StageTimes[2]);
        }
        else
        {
            fraction = 0f;
        }

        p.Opacity = X87.Chop(fraction * 255.0);
    }

    private const float GravityScale = 100f;
    private const float Opaque = 255f;

    private const double TwoPi = 6.28;
    private const double PerStep = 0.0009765625;
    private const double RingTilt = 1.57;
    private const float RingFlatten = 999999f;

    /// <summary>
    /// Turning placement: Cone places on a flat disc of
    /// radius Direction.Y at angle Direction.Z, height Position.Y + Direction.X; Ring
    /// places on a tilted ellipse.
    /// </summary>
    internal static void SetTurningPlace(Emitter e, Particle p)
    {
        // PerStep is 1/1024, so Angle counts steps of 6.28/1024 radians; an Angle of 256 gives a
        // theta of 1.57, about a quarter turn.
        var theta = p.Angle * TwoPi * PerStep;
        var unit = new Vec3((float)X87.Sin(theta), 0f, (float)X87.Cos(theta));

        if ((e.Flags & EmitterFlags.Cone) != 0)
        {
            var arm = VectorMath.Scale(unit, p.Radius);
            var height = e.Position.Y + arm.Y;
            p.Position = new Vec3(
                e.Position.X + arm.X,
                p.Offset + height,
                e.Position.Z + arm.Z);
            return;
        }

        if ((e.Flags & EmitterFlags.Ring) != 0)
        {
            var tilt = X87.Abs(p.Offset) * RingTilt;
            var dip = (float)X87.Sin(tilt);
            var til = VectorMath.Normalized(VectorMath.Scale(unit, (float)(X87.Cos(tilt) * RingFlatten)));
            var flat = X87.Above(0.0, p.Offset) ? til.Y - dip : til.Y + dip;
            var points = VectorMath.Normalized(til with { Y = flat });
            var arm = VectorMath.Scale(points, p.Radius);
            p.Position = VectorMath.Sum(e.Position, arm);
            return;
        }

        // With neither Cone nor Ring set, Position becomes the bare unit vector, not offset by the
        // emitter's position.
        p.Position = unit;
    }
}
