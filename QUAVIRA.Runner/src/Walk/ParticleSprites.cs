/*
 * Turns the walk's live particle effects into renderer sprites, appended to the caller's list.
 * AddTo reads four sources in order: heads of blazing trails, burst particles, the emitter set's
 * own emitters sharing one pool, and each prop effect's emitter with its own pool. Burst and
 * emitter particles are chains threaded through a pool by Next indexes and ended by -1. Indexes
 * read from effect state are checked with an unsigned compare, so negative values fail the same
 * bound. The effects themselves are only read.
 */
using QUAVIRA.Core;
using QUAVIRA.Core.Composition;
using QUAVIRA.Core.Particles;
using QUAVIRA.HostApi;

namespace QUAVIRA.Runner.Walk;

public static class ParticleSprites
{
    /// <summary>
    /// Angle units in one full turn; ring steps count in these, so 256 is a quarter turn.
    /// </summary>
    private const float FullTurn = 1024f;
    /// <summary>
    /// A ring's starting angle is swing times age times this, in turn units.
    /// </summary>
    private const float TurnGrowth = 200f;
    /// <summary>
    /// Smallest ring radius, so a particle at age zero still spreads its sprites apart.
    /// </summary>
    private const float LeastRadius = 1f;
    private const int RingFrames = 3;
    /// <summary>
    /// The opacity that maps to full alpha; an opacity of 127.5 gives 0.5.
    /// </summary>
    private const float Opaque = 255f;

    // The glow drawn at the head of a blazing trail, and the trail look that has one.
    private const float HeadGlowSize = 768f;
    private const int GlowTrailLook = 3;

    /// <summary>
    /// The order of the adds sets the sprites' order in the list. Prop effect slots can be empty,
    /// hence the null check.
    /// </summary>
    public static void AddTo(List<SceneSprite> sprites, WalkEffects effects)
    {
        AddTrailHeads(sprites, effects.Trails);
        AddBursts(sprites, effects.Bursts, effects.Seams);
        foreach (var emitter in effects.Emitters.Emitters) AddEmitter(sprites, emitter, effects.Emitters.Pool);
        foreach (var prop in effects.Emitters.Props.Effects)
        {
            if (prop != null) AddEmitter(sprites, prop.Emitter, prop.Pool);
        }
    }

    /// <summary>One flame glow per live blazing trail, at the first point of its
    /// newest set.</summary>
    private static void AddTrailHeads(List<SceneSprite> sprites, ParticleTrails trails)
    {
        foreach (var trail in trails.All)
        {
            // The unsigned cast makes a negative Newest fail the length check too, so one compare
            // guards both ends.
            if (!trail.InUse || trail.Hit != TrailVisual.Sparkle || trail.Look != GlowTrailLook || (uint)trail.Newest >= (uint)trail.Sets.Length) continue;
            var head = trail.Sets[trail.Newest].Points[0];
            sprites.Add(new SceneSprite(
                Scene(head), SceneSprite.Glow(SceneGlow.Fire), 0, HeadGlowSize, HeadGlowSize,
                SceneSpriteBlend.ClippedAdditive, 1f));
        }
    }

    // The glow face of each burst type's glow index; the gap draws none.
    private static readonly IReadOnlyList<SceneGlow?> BurstGlows =
    [
        SceneGlow.Fire, SceneGlow.SpellMagic, SceneGlow.BrightYellow3,
        SceneGlow.Blue, SceneGlow.Brighter, SceneGlow.Bright,
        SceneGlow.SpellRed, SceneGlow.SpellPurple, SceneGlow.Paladin,
        SceneGlow.Green, SceneGlow.FireyBlob, SceneGlow.Cloud1,
        null, SceneGlow.DigestiveAcid, SceneGlow.DirtyGrey1,
        SceneGlow.Bones,
    ];
    /// <summary>Each live burst particle as a cell of its burst type's picture at
    /// twice the particle's size, and the type's glow face on top at the type's
    /// glow size. Locked bursts place their particles relative to the burst.</summary>
    private static void AddBursts(List<SceneSprite> sprites, Bursts bursts, QUAVIRA.Core.SpellAnimation.IEffectSeams seams)
    {
        foreach (var burst in bursts.All)
        {
            if (!burst.Used || (uint)burst.Type >= (uint)bursts.Types.Count) continue;
            var type = bursts.Types[burst.Type];
            // A negative picture draws no cells, only the type's glow if it has one.
            var frames = type.Picture >= 0 ? seams.FrameCount(type.Picture) : 0;
            // A glow index past the table gives no glow, as does the gap at index 12.
            SceneGlow? glow = (uint)type.Glow >= (uint)BurstGlows.Count ? null : BurstGlows[type.Glow];
            for (var index = burst.First; index != -1; index = bursts.Particles[index].Next)
            {
                var particle = bursts.Particles[index];
                var position = (burst.Flags & BurstFlags.Relative) != 0
                    ? QUAVIRA.Core.Collision.VectorMath.Sum(burst.Position, particle.Position)
                    : particle.Position;
                if (frames > 0)
                {
                    // The frame wraps at the picture's frame count: frame 7 of a 3-frame picture
                    // draws cell 1.
                    sprites.Add(new SceneSprite(
                        Scene(position), type.Picture, particle.Frame % frames,
                        particle.Size * 2f, particle.Size * 2f,
                        SceneSpriteBlend.IndexWeighted, 1f));
                }
                if (glow is { } face)
                {
                    sprites.Add(new SceneSprite(
                        Scene(position), SceneSprite.Glow(face), 0,
                        type.GlowSize, type.GlowSize,
                        SceneSpriteBlend.ClippedAdditive, 1f));
                }
            }
        }
    }

    private static void AddEmitter(List<SceneSprite> sprites, Emitter emitter, ParticlePool pool)
    {
        // Emitters without the Used flag or without textures draw nothing; this also keeps
        // AddRing's texture modulo from dividing by zero.
        if ((emitter.Flags & EmitterFlags.Used) == 0 || emitter.TextureCount <= 0) return;
        // The pool bound ends the chain at an index outside the pool.
        for (var index = emitter.First; index != -1 && (uint)index < (uint)pool.Items.Length; index = pool.Items[index].Next)
        {
            var particle = pool.Items[index];
            var alpha = Math.Clamp(particle.Opacity / Opaque, 0f, 1f);
            var size = particle.Size * 2f;
            if ((emitter.Flags & EmitterFlags.Ring) != 0)
            {
                AddRing(sprites, emitter, particle, size, alpha);
                continue;
            }
            // A particle whose texture index is outside the emitter's textures draws nothing.
            if ((uint)particle.Texture < (uint)emitter.Textures.Length)
            {
                sprites.Add(new SceneSprite(
                    Scene(particle.Position), emitter.Textures[particle.Texture], particle.Frame,
                    size, size, SceneSpriteBlend.IndexWeighted, alpha));
            }
        }
    }

    /// <summary>A turning emitter's particle drawn as a ring of sprites around its
    /// direction, one per spread step, the ring growing with the particle's age;
    /// each sprite takes the next texture and frame.</summary>
    private static void AddRing(List<SceneSprite> sprites, Emitter emitter, Particle particle, float size, float alpha)
    {
        var axis = particle.Direction;
        // across is horizontal and perpendicular to the direction, since its dot product with (X,
        // Y, Z) is Z·X − X·Z = 0; up is perpendicular to both, so offset and height span the plane
        // around the direction.
        var across = new Vec3(axis.Z, 0, -axis.X);
        var up = QUAVIRA.Core.Collision.VectorMath.Normalized(QUAVIRA.Core.Collision.VectorMath.Cross(axis, across));
        // The radius grows with age: scatter 2 at age 3 gives 6, never less than LeastRadius.
        var radius = MathF.Max(emitter.Scatter * particle.Age, LeastRadius);
        var step = particle.Swing * particle.Age * TurnGrowth;
        // Spaces the sprites evenly around the turn: a spread of 4 gives 256 units, a quarter turn
        // apart.
        var advance = FullTurn / emitter.Spread;
        for (var index = 0; index < emitter.Spread; index++)
        {
            // The step is cut to whole turn units before it becomes radians.
            var (sin, cos) = MathF.SinCos((int)step * MathF.Tau / FullTurn);
            var offset = -sin * radius;
            var height = cos * radius;
            var position = new Vec3(
                particle.Position.X + offset * across.X + height * up.X,
                particle.Position.Y + offset * across.Y + height * up.Y,
                particle.Position.Z + offset * across.Z + height * up.Z);
            // Each sprite's frame is offset by its place in the ring and wraps at RingFrames.
            var frame = (particle.Frame + index) % RingFrames;
            sprites.Add(new SceneSprite(
                Scene(position), emitter.Textures[index % emitter.TextureCount], frame,
                size, size, SceneSpriteBlend.IndexWeighted, alpha));
            step += advance;
        }
    }

    private static SceneVec3 Scene(Vec3 v) => new(v.X, v.Y, v.Z);
}
