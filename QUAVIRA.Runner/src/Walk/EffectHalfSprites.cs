using System;
using System.Collections.Generic;
using QUAVIRA.Core;
using QUAVIRA.Core.Atmosphere;
using QUAVIRA.Core.Camera;
using QUAVIRA.Core.Collision;
using QUAVIRA.Core.Physics;
using QUAVIRA.Core.SpellAnimation;
using QUAVIRA.HostApi;

namespace QUAVIRA.Runner.Walk;

/// <summary>
/// The half-resolution sprites of visual effects.
///
/// These are the in-world effect sprites. Each family of effect draws from one or more
/// sprite sets. A position may be pulled back towards the camera before it is drawn.
/// </summary>
public static class EffectHalfSprites
{
    /// <summary>For the lightning set.</summary>
    private const int LightningKind = 2;

    /// <summary>For the red lightning set.</summary>
    private const int RedLightningKind = 70;

    /// <summary>For the dark lightning set.</summary>
    private const int DarkLightningKind = 22;

    // The sprite sets of the in-world effects.
    private const int ZapSegmentSet = 31;
    private const int ZapGlowSet = 32;
    private const int BeamSegmentSet = 33;

    #region Measurements

    /// <summary>
    /// The half-width of a lightning segment, in world units (<c>376.0f</c>).
    /// </summary>
    private const float LightningHalfWidth = 376;

    /// <summary>
    /// The half-width of a zap segment (<c>128.0f</c>).
    /// </summary>
    private const float ZapHalfWidth = 128;

    /// <summary>
    /// The half-width of a beam segment (<c>16.0f</c>).
    /// </summary>
    private const float BeamHalfWidth = 16;

    /// <summary>
    /// The number of lightning segments per travelled unit (<c>1.3020834E-3f</c>).
    /// </summary>
    private const float LightningSegmentShare = 0.0013020834f;

    /// <summary>
    /// The number of zap segments per travelled unit (<c>0.00390625f</c>).
    /// </summary>
    private const float ZapSegmentShare = 0.00390625f;

    /// <summary>
    /// How much of a beam's travel is left without segments (<c>1536</c>).
    /// </summary>
    private const int BeamSegmentSkip = 1536;

    /// <summary>
    /// The travelled length of a beam segment (<c>128</c>).
    /// </summary>
    private const int BeamSegmentLength = 128;

    /// <summary>
    /// How much the last segment is cut away from the remaining travel (<c>128.0f</c>).
    /// </summary>
    private const float SegmentEndCut = 128;

    /// <summary>
    /// The half-size of the lightning's end glow (<c>384.0f</c>).
    /// </summary>
    private const float LightningGlowHalf = 384;

    /// <summary>
    /// The half-size of the zap's end glow (<c>256.0f</c>).
    /// </summary>
    private const float ZapGlowHalf = 256;

    /// <summary>
    /// The end glow's opacity (<c>240</c>, nearly opaque).
    /// </summary>
    private const float GlowAlpha = 240;

    /// <summary>
    /// How far the far end of an effect is pulled back towards the camera
    /// (<c>128.0f</c>).
    /// </summary>
    private const float FarGlowPull = 128;

    /// <summary>
    /// How far an effect's positions are jittered about (<c>64</c>).
    /// </summary>
    private const int JitterRange = 64;

    /// <summary>
    /// The centre of the jitter range (<c>32</c>).
    /// </summary>
    private const int JitterCentre = 32;

    /// <summary>
    /// The half-size of a beam's glow (<c>256.0f</c>).
    /// </summary>
    private const float BeamGlowSize = 256;

    /// <summary>
    /// How many glows a beam chooses from (<c>4</c>, glows 3 to 6).
    /// </summary>
    private const int BeamGlows = 4;

    #endregion

    #region Blend modes

    // The raster modes of an effect sprite.
    private const int ModeOpaque = 0;
    private const int ModeLevel25 = 3;
    private const int ModeAlpha = 4;

    /// <summary>An effect sprite at full opacity.</summary>
    private const float OpaqueAlpha = 1f;

    /// <summary>
    /// The full-opacity argument of an effect's alpha (<c>255.0f</c>).
    /// </summary>
    private const float FullAlphaArgument = 255;

    /// <summary>
    /// The number of weights of a blend (<c>256.0f</c>).
    /// </summary>
    private const float TransWeights = 256;

    #endregion

    #region Bodies

    /// <summary>
    /// A small pull towards the camera (<c>8.0f</c>).
    /// </summary>
    private const float PullSmall = 8;

    /// <summary>
    /// How much less a flare's glow is pulled than its flare (<c>16.0f</c>).
    /// </summary>
    private const float PullFlare = 16;

    /// <summary>
    /// How far a beam's glow is pulled back towards the camera (<c>32.0f</c>).
    /// </summary>
    private const float PullBeamGlow = 32;

    /// <summary>
    /// How far the larger sprites are pulled back towards the camera (<c>256.0f</c>).
    /// </summary>
    private const float PullLarge = 256;

    /// <summary>
    /// How far a flare is pulled back towards the camera (<c>384.0f</c>).
    /// </summary>
    private const float PullFlareBody = 384;

    /// <summary>
    /// How far a dispel and a blind spell are pulled back towards the camera
    /// (<c>512.0f</c>).
    /// </summary>
    private const float PullDispel = 512;

    // The animation sets that are not a spell's own.
    private const int NukeBlastSet = 5;
    private const int NukeRingSet = 6;
    private const int PortalSet = 4;
    private const int DispelSet = 14;
    private const int SpikeSet = 27;
    private const int SparkSet = 28;
    private const int SparkBurstSet = 29;
    private const int BurstSet = 30;
    private const int LightFlareSet = 21;
    private const int LightEndSet = 22;
    private const int LightFlameSet = 23;
    private const int LightFlameEndSet = 24;
    private const int GasSet = 25;
    private const int MissileSet = 35;
    private const int ShieldSet = 41;
    private const int BlindSet = 55;
    private const int FirebirdBurstSet = 34;

    // The two vomit sets, the bright one the acid vomit's.
    private const int AcidVomitSet = 20;
    private const int VomitSet = 40;

    // The effect kinds that are not the lightning's.
    private const int FlameLightKind = 17;
    private const int AcidVomitKind = 21;
    private const int GasBallKind = 90;

    /// <summary>
    /// The size of a missile's glow (<c>768.0f</c>).
    /// </summary>
    private const float MissileGlow = 768;

    /// <summary>
    /// The half-size of the missile's body (<c>1024.0f</c>).
    /// </summary>
    private const float MissileHalf = 1024;

    /// <summary>
    /// The half-size of the spark's burst (<c>512.0f</c>).
    /// </summary>
    private const float SparkBurstHalf = 512;

    /// <summary>
    /// The half-size of the spark's fragments, before the scale (<c>256.0f</c>).
    /// </summary>
    private const float SparkScaleHalf = 256;

    /// <summary>
    /// The half-size of the spikeball's fragments (<c>256.0f</c>).
    /// </summary>
    private const float SpikeHalf = 256;

    /// <summary>
    /// The half-size of the spikeball's burst (<c>1024.0f</c>).
    /// </summary>
    private const float SpikeBurstHalf = 1024;

    /// <summary>
    /// How far a poison cloud is lifted off the ground (<c>256.0f</c>).
    /// </summary>
    private const float VomitLift = 256;

    /// <summary>
    /// How far a dispel is lifted off the ground (<c>768.0f</c>).
    /// </summary>
    private const float DispelLift = 768;

    /// <summary>
    /// The half-size of a dispel's burst (<c>512.0f</c>).
    /// </summary>
    private const float DispelBurstHalf = 512;

    /// <summary>
    /// The half-size of a blind spell's burst (<c>650.0f</c>).
    /// </summary>
    private const float BlindHalf = 650;

    /// <summary>
    /// The half-size of a gas ball's burst (<c>1024.0f</c>).
    /// </summary>
    private const float GasHalf = 1024;

    /// <summary>
    /// The half-size of a shield effect (<c>192.0f</c>).
    /// </summary>
    private const float ShieldHalf = 192;

    /// <summary>
    /// How far a shield effect is lifted, past the creature's head (<c>200.0f</c>).
    /// </summary>
    private const float ShieldLift = 200;

    /// <summary>
    /// The half-size of a light's end flash (<c>1024.0f</c>).
    /// </summary>
    private const float LightEndHalf = 1024;

    /// <summary>
    /// The half-size of a portal (<c>1024.0f</c>).
    /// </summary>
    private const float PortalHalf = 1024;

    /// <summary>
    /// The half-size of a burst (<c>1024.0f</c>).
    /// </summary>
    private const float BurstHalf = 1024;

    /// <summary>
    /// The half-size of an eye's glow (<c>768.0f</c>).
    /// </summary>
    private const float EyeGlow = 768;

    /// <summary>
    /// The half-size of a nuke's blast (<c>768.0f</c>).
    /// </summary>
    private const float NukeBlastHalf = 768;

    /// <summary>
    /// The size of a nuke's glow (<c>768.0f</c>).
    /// </summary>
    private const float NukeGlowSize = 768;

    /// <summary>
    /// The size of a skull's glow (<c>768.0f</c>).
    /// </summary>
    private const float SkullGlowSize = 768;

    // How the compressed and uncompressed sets are scaled.
    private const int BloodTimes = 8;
    private const int DispelTimes = 2;
    private const int NukeRingTimes = 8;
    private const float BloodScale = 1000;
    private const float NukeBlastScale = 3072;
    private const float DispelScaleTimes = 4;

    /// <summary>The middle of a sprite (<c>0.5</c>).</summary>
    private const float Middle = 0.5f;

    /// <summary>
    /// Where a side-anchored blood sprite is anchored, across its width (<c>0.75</c>).
    /// </summary>
    private const float SideAnchor = 0.75f;

    /// <summary>
    /// How a compressed nuke ring is scaled, per unit of its width (<c>16</c>).
    /// </summary>
    private const int NukeRingScaleTimes = 16;

    /// <summary>
    /// How far the master is lifted off the ground (<c>256.0f</c>).
    /// </summary>
    private const float MasterLift = 256;

    /// <summary>
    /// How the master's sprite is scaled (<c>2</c>).
    /// </summary>
    private const int MasterTimes = 2;

    /// <summary>
    /// The death state from which the master is not drawn (<c>3</c>).
    /// </summary>
    private const int MasterDying = 3;

    #endregion

    #region Walls and turning

    /// <summary>
    /// The nearest depth at which a plasma is drawn (<c>768.0</c>).
    /// </summary>
    private const float PlasmaNearest = 768;

    /// <summary>
    /// How a plasma's size is scaled (<c>1.0f / 128.0f</c>).
    /// </summary>
    private const float PlasmaSizeShare = 0.0078125f;

    /// <summary>
    /// A plasma's raster alpha (<c>48</c>).
    /// </summary>
    private const int PlasmaWeight = 48;

    /// <summary>
    /// The number of steps in which a full turn turns (<c>1024</c>).
    /// </summary>
    private const int TurnSteps = 1024;

    /// <summary>
    /// A full turn, in radians.
    /// </summary>
    private const float TwoPi = 6.2831855f;

    /// <summary>
    /// The number of frames the sphere's glow lasts (<c>10</c>).
    /// </summary>
    private const int SphereGlowFrames = 10;

    #endregion

    #region Lightning

    private static void Lightning(View v, int slot, Effect e)
    {
        if (LightningSets(e.Kind) is not { } sets)
        {
            return;
        }

        // The share is 1/768: travel 1536 gives 2 segments, and travel below 768 gives 0, which
        // Segments raises to one. Mode 0 draws them opaque.
        var count = (int)(e.Travel * LightningSegmentShare);
        var end = Segments(v, slot, e, sets.Segments, count, e.Travel - SegmentEndCut, 0,
            LightningHalfWidth);
        EndGlows(v, slot, e, sets.Glows, end, LightningGlowHalf);
    }

    #endregion

    #region Zaps

    private static void Zap(View v, int slot, Effect e)
    {
        // The share is 1/256: travel 1024 gives 4 segments of (1024 - 128) / 4 = 224 units each
        // with a unit direction.
        var count = (int)(e.Travel * ZapSegmentShare);
        var end = Segments(v, slot, e, ZapSegmentSet, count, e.Travel - SegmentEndCut, ModeAlpha,
            ZapHalfWidth);
        EndGlows(v, slot, e, ZapGlowSet, end, ZapGlowHalf);
    }

    #endregion

    #region Beams

    private static void LightBeam(View v, int slot, Effect e)
    {
        // Integer division truncates toward zero: travel 2048 gives (2048 - 1536) / 128 = 4
        // segments, each (2048 - 128) / 4 = 480 long with a unit direction. Travel below 1664
        // gives zero or less, and Segments still draws one.
        var count = ((int)e.Travel - BeamSegmentSkip) / BeamSegmentLength;
        var end = Segments(v, slot, e, BeamSegmentSet, count, e.Travel - SegmentEndCut, ModeLevel25,
            BeamHalfWidth);

        // Two glows, one at each end, each one of glows (3) to (6).
        const int first = (int)SceneGlow.LightBeam1;

        // Adding a hash modulo 4 to LightBeam1 relies on LightBeam1 to LightBeam4 being consecutive in SceneGlow.
        // Salts 5 and 6 let the two ends pick different glows, each fixed for a given slot and
        // frame.
        var start = (SceneGlow)(first + (int)(SpriteHash.Of(slot, e.Frame, 5) % BeamGlows));
        var finish = (SceneGlow)(first + (int)(SpriteHash.Of(slot, e.Frame, 6) % BeamGlows));
        v.Glow(start, v.Pulled(e.Position, PullBeamGlow), BeamGlowSize);
        v.Glow(finish, v.Pulled(end, PullBeamGlow), BeamGlowSize);
    }

    #endregion

    #region The strips of sparks

    /// <summary>
    /// The sets of the two lightnings of the <paramref name="kind"/>, the segments and
    /// the end glows.
    /// </summary>
    private static (int Segments, int Glows)? LightningSets(int kind) => kind switch
    {
        LightningKind => (36, 37),
        RedLightningKind => (38, 39),
        DarkLightningKind => (18, 19),
        _ => null,
    };

    /// <summary>
    /// Draws the <paramref name="count"/> segments of a strip of the
    /// <paramref name="set"/> along the effect's direction, and returns the end of the
    /// strip.
    /// </summary>
    private static Vec3 Segments(View v, int slot, Effect e, int set, int count, float length,
        int mode, float halfWidth)
    {
        // A count of zero or less still draws one segment, so the step never divides by zero.
        var segments = Math.Max(count, 1);
        var step = VectorMath.Scale(e.Direction, length / segments);
        var frames = v.Seams.FrameCount(set);
        // The start frame is hashed from slot and frame; the guard avoids a modulo by zero when
        // the set is empty.
        var frame = frames > 0 ? (int)(SpriteHash.Of(slot, e.Frame, 2) % frames) : 0;
        var from = e.Position;
        for (var i = 0; i < segments; ++i)
        {
            var to = VectorMath.Sum(from, step);
            // Consecutive segments take consecutive frames after the start one, wrapped by
            // TryFrame.
            if (v.TryFrame(set, frame + i, out var index))
            {
                // The blend depends only on the mode, so every segment of a strip shares it.
                var (blend, alpha) = BlendOf(mode, FullAlphaArgument);
                v.Sprites.Add(new SceneSprite(new SceneVec3(from.X, from.Y, from.Z), set, index,
                    Width: halfWidth * 2, Height: 0, Blend: blend, Alpha: alpha,
                    Shape: SceneSpriteShape.Strip, To: new SceneVec3(to.X, to.Y, to.Z),
                    Turn: 0));
            }

            // The end advances even when a segment has no frame, so the returned end, and the far
            // glow placed there, do not depend on which segments were drawn.
            from = to;
        }

        // The end lies the full length along the direction: with a unit direction and travel 1024,
        // 896 units out.
        return from;
    }

    /// <summary>
    /// Draws the two end glows of a strip - one at the <see cref="Effect.Position"/>, one
    /// at its <paramref name="end"/>, <see cref="GlowAlpha"/> opaque.
    /// </summary>
    private static void EndGlows(View v, int slot, Effect e, int glowSet, Vec3 end, float half)
    {
        // The near glow hashes with salts 10 to 12 and the far one with 13 to 15, so the two ends
        // jitter independently. Only the far glow is pulled 128 units towards the camera.
        v.Set(glowSet, e.Frame, v.Pulled(Jittered(slot, e.Frame, e.Position, 0), 0), half,
            half, ModeAlpha, GlowAlpha);
        v.Set(glowSet, e.Frame, v.Pulled(Jittered(slot, e.Frame, end, 3), FarGlowPull), half, half,
            ModeAlpha, GlowAlpha);
    }

    /// <summary>
    /// Jitters <paramref name="at"/> by up to <see cref="JitterCentre"/> units either way
    /// in each axis.
    /// </summary>
    private static Vec3 Jittered(int slot, int frame, Vec3 at, int salt)
    {
        // Each offset is a hash modulo 64 less 32, so it runs from -32 to +31. Salts 10 to 12 keep
        // the three axes apart, and a caller's salt shifts all three.
        return new Vec3(
            at.X + (int)(SpriteHash.Of(slot, frame, salt + 10) % JitterRange) - JitterCentre,
            at.Y + (int)(SpriteHash.Of(slot, frame, salt + 11) % JitterRange) - JitterCentre,
            at.Z + (int)(SpriteHash.Of(slot, frame, salt + 12) % JitterRange) - JitterCentre);
    }

    #endregion

    #region Spell parts

    /// <summary>
    /// The sprite set whence a blood sprite is chosen, by effect kind.
    /// </summary>
    private static int BloodSet(int kind) => kind switch
    {
        29 => 7,
        30 or 31 => 8,
        34 => 9,
        35 => 10,
        42 => 11,
        _ => 0,
    };

    #endregion

    #region The bodies

    /// <summary>Whether an effect is one this file draws.</summary>
    public static bool Draws(Effect e) => e.Drawing switch
    {
        EffectDrawing.LightningDraw or EffectDrawing.MMissileDraw
            or EffectDrawing.ZapDraw or EffectDrawing.LightDraw or EffectDrawing.VomitDraw
            or EffectDrawing.DispellDraw or EffectDrawing.FlareDraw or EffectDrawing.GasBallDraw
            or EffectDrawing.BloodDraw or EffectDrawing.LightBeamDraw or EffectDrawing.BlindDraw
            or EffectDrawing.MagicShieldDraw or EffectDrawing.SparkballDraw or EffectDrawing.PortalDraw
            or EffectDrawing.SpikeballDraw or EffectDrawing.TMasterDraw
            or EffectDrawing.LightFlame or EffectDrawing.Firebird or EffectDrawing.Fireworks
            or EffectDrawing.Glyph or EffectDrawing.Poison or EffectDrawing.Mirage
            or EffectDrawing.Fungus or EffectDrawing.Flask
            or EffectDrawing.PlasmaDraw => true,
        _ => false,
    };

    /// <summary>
    /// Adds the sprites of one effect.
    /// </summary>
    /// <param name="sprites">Where the sprite is drawn.</param>
    /// <param name="slot">The index of the effect, which seeds its sprite choices.</param>
    /// <param name="e">The effect.</param>
    /// <param name="seams">The sprite sets whence the effect's sprites are chosen.</param>
    /// <param name="camera">The camera - the effects are pulled back towards it.</param>
    /// <param name="context">The parts beyond the sprites.</param>
    /// <param name="transAnims">Draws a sprite that scales about its own anchor; without
    /// it, such a sprite is added as built.</param>
    public static void AddTo(
        List<SceneSprite> sprites,
        int slot,
        Effect e,
        IEffectSeams seams,
        CameraState camera,
        EffectDrawContext context,
        Action<TransAnimDraw>? transAnims = null)
    {
        // The effects are pulled back along the camera's own axis.
        var forward = ModelAttachments.Turned(new Vec3(0, 0, 1),
            camera.Orientation);
        // Every pull moves along the camera orientation applied to +Z.
        var v = new View(sprites, seams, forward, camera, context, transAnims);
        // A drawing with no case here adds nothing.
        switch (e.Drawing)
        {
            case EffectDrawing.LightningDraw: Lightning(v, slot, e); break;
            case EffectDrawing.ZapDraw: Zap(v, slot, e); break;
            case EffectDrawing.LightBeamDraw: LightBeam(v, slot, e); break;
            // Wall lightning is drawn as a missile.
            case EffectDrawing.MMissileDraw: Missile(v, e); break;
            case EffectDrawing.SparkballDraw: Sparkball(v, slot, e); break;
            case EffectDrawing.SpikeballDraw: Spikeball(v, e); break;
            case EffectDrawing.LightDraw: Light(v, e); break;
            case EffectDrawing.VomitDraw: Vomit(v, e); break;
            case EffectDrawing.FlareDraw: Flare(v, e); break;
            case EffectDrawing.DispellDraw: Dispel(v, e); break;
            case EffectDrawing.BloodDraw: Blood(v, e); break;
            case EffectDrawing.PortalDraw: Portal(v, e); break;
            case EffectDrawing.MagicShieldDraw: Shield(v, e); break;
            case EffectDrawing.BlindDraw: Blind(v, e); break;
            case EffectDrawing.GasBallDraw: GasBall(v, e); break;
            case EffectDrawing.FistDraw: Fist(v, e); break;
            case EffectDrawing.SkullDraw: Skull(v, e); break;
            case EffectDrawing.CSphereDraw: Sphere(v, e); break;
            case EffectDrawing.EyeballDraw: Eye(v, e); break;
            case EffectDrawing.NukeDraw: Nuke(v, e); break;
            case EffectDrawing.PlasmaDraw: Plasma(v, e); break;
            case EffectDrawing.TMasterDraw: Master(v, e); break;
        }
    }

    /// <summary>The blend and alpha of a raster mode.</summary>
    private static (SceneSpriteBlend Blend, float Opacity) BlendOf(int mode, float alpha) =>
        mode switch
        {
            // The 25% mode is drawn three-quarters opaque.
            ModeLevel25 => (SceneSpriteBlend.Translucent, 0.75f),
            // The alpha mode scales the whole sprite by its alpha out of 255.
            ModeAlpha => (SceneSpriteBlend.Blended, alpha / FullAlphaArgument),
            _ => (SceneSpriteBlend.Opaque, OpaqueAlpha),
        };

    /// <summary>The spark that sits at the tip of an effect.</summary>
    private static Vec3 Tip(Effect e) => e.Tip;

    private static void Missile(View v, Effect e)
    {
        // Every phase but 1 draws only an unpulled glow of 768; phase 1 draws the missile body,
        // pulled 256.
        if (e.Phase != 1)
        {
            v.Glow(SceneGlow.MagicMissile, v.Pulled(e.Position, 0), MissileGlow);
            return;
        }

        v.Set(MissileSet, e.Frame, v.Pulled(e.Position, PullLarge), MissileHalf, MissileHalf,
            ModeAlpha, FullAlphaArgument);
    }

    private static void Sparkball(View v, int slot, Effect e)
    {
        var at = Tip(e);
        // Any phase but 1 draws the turned spark and a glow pushed 8 units away from the camera,
        // sized Size times Scale; phase 1 draws only the burst, pulled 256 towards it.
        if (e.Phase != 1)
        {
            // A hash stands in for a random turn.
            var turn = SpriteHash.Of(slot, e.Frame, 1) % TurnSteps * TwoPi / TurnSteps;
            var half = e.Scale * SparkScaleHalf;
            // The turn groups left to right, so the hash is first cut to steps 0 to 1023 and then
            // made radians: step 256 gives about 1.5708, a quarter turn.
            v.Set(SparkSet, e.Frame, v.Pulled(at, 0), half, half, ModeAlpha, FullAlphaArgument,
                turn);

            // The spark glows only at its tip.
            v.Glow(SceneGlow.Spark, v.Pulled(at, -PullSmall), e.Size * e.Scale);
            return;
        }

        v.Set(SparkBurstSet, e.Frame, v.Pulled(at, PullLarge), SparkBurstHalf,
            SparkBurstHalf, ModeAlpha, FullAlphaArgument);
    }

    private static void Spikeball(View v, Effect e)
    {
        var at = Tip(e);
        // Phase 0 draws the opaque spike and a glow pushed 8 units back; phase 1 the burst from
        // the firebird set; later phases nothing.
        if (e.Phase == 0)
        {
            v.Set(SpikeSet, e.Frame, v.Pulled(at, 0), SpikeHalf, SpikeHalf, ModeOpaque,
                FullAlphaArgument);

            v.Glow(SceneGlow.Dragon, v.Pulled(at, -PullSmall), e.Size);
            return;
        }

        if (e.Phase == 1)
        {
            v.Set(FirebirdBurstSet, e.Frame, v.Pulled(at, PullLarge), SpikeBurstHalf,
                SpikeBurstHalf, ModeAlpha, FullAlphaArgument);
        }
    }

    private static void Light(View v, Effect e)
    {
        var at = Tip(e);
        // Outside phase 2 the body is Size by Size; kind 17 takes LightFlareSet, the others
        // LightFlameSet.
        if (e.Phase != 2)
        {
            v.Set(e.Kind == FlameLightKind ? LightFlareSet : LightFlameSet, e.Frame,
                v.Pulled(at, 0), e.Size, e.Size, ModeAlpha, FullAlphaArgument);
            return;
        }

        if (e.Kind == FlameLightKind)
        {
            v.Set(LightEndSet, e.Frame, v.Pulled(at, 0), LightEndHalf, LightEndHalf, ModeAlpha,
                FullAlphaArgument);
            return;
        }

        // Only the end flash of kinds other than 17 is pulled 256.
        v.Set(LightFlameEndSet, e.Frame, v.Pulled(at, PullLarge), LightEndHalf, LightEndHalf,
            ModeAlpha, FullAlphaArgument);
    }

    private static void Vomit(View v, Effect e)
    {
        // A cloud is lifted a little above its effect.
        var above = e.Position;
        // The Y is raised 256 above the effect.
        above.Y = e.Position.Y + VomitLift;
        var at = above;
        var w = v.Pulled(at, 0);

        // Kind 21 takes the acid set, alpha blended; every other kind the plain set, opaque. Both
        // are 256 half-size.
        v.Set(e.Kind == AcidVomitKind ? AcidVomitSet : VomitSet, e.Frame, w, ZapGlowHalf,
            ZapGlowHalf, e.Kind == AcidVomitKind ? ModeAlpha : ModeOpaque, FullAlphaArgument);
    }

    private static void Flare(View v, Effect e)
    {
        // A flare without flags is pulled further back towards the camera.
        var pull = (e.Flags & 0xffff) == 0 ? PullFlareBody : 0;
        // Only the low 16 bits of Flags decide the pull.
        var at = Tip(e);
        v.Set(LightFlareSet, e.Frame, v.Pulled(at, pull), e.Size, e.Size, ModeAlpha,
            FullAlphaArgument);
        // The glow is pulled 16 units less than the flare, so it sits behind it; with flags set
        // its pull is -16. It is four times the flare's size.
        v.Glow(SceneGlow.Fire, v.Pulled(at, pull - PullFlare), e.Size * DispelScaleTimes);
    }

    private static void Dispel(View v, Effect e)
    {
        var at = e.Position;
        at.Y = e.Position.Y + DispelLift;
        // The point, lifted 768, is pulled 512 towards the camera and used by all three ways of
        // drawing.
        var w = v.Pulled(at, DispelBurstHalf);
        if (e.Phase == 1)
        {
            v.Set(BurstSet, e.Frame, w, DispelBurstHalf, DispelBurstHalf, ModeAlpha,
                FullAlphaArgument);
            return;
        }

        // An uncompressed set is drawn at twice its size; a compressed one is scaled as
        // it is drawn.
        var bitmap = v.Context.SetPicture(DispelSet);
        if (!bitmap.Compressed)
        {
            // Twice the bitmap's width and height go to Set, which doubles them again.
            v.Set(DispelSet, e.Frame, w, 2 * bitmap.Width, 2 * bitmap.Height, ModeAlpha,
                FullAlphaArgument);
            return;
        }

        // The scale is Scale times 4, centred; the point passes back from SceneVec3 to Vec3.
        v.TransAnim(DispelSet, e.Frame, new Vec3(w.X, w.Y, w.Z), (float)(e.Scale * DispelScaleTimes),
            Middle, Middle);
    }

    private static void Blood(View v, Effect e)
    {
        var set = BloodSet(e.Kind);
        // Kinds without a blood set map to 0 and draw nothing.
        if (set <= 0)
        {
            return;
        }

        var bitmap = v.Context.SetPicture(set);
        if (!bitmap.Compressed)
        {
            // Eight times the bitmap's size, opaque, pulled 256.
            v.Set(set, e.Frame, v.Pulled(e.Position, PullLarge), BloodTimes * bitmap.Width,
                BloodTimes * bitmap.Height, ModeOpaque, FullAlphaArgument);
            return;
        }

        var anchor = new Vec3(e.Position.X, e.Position.Y, e.Position.Z);
        var flask = e.Kind is 34 or 35;
        // Anchored at the raw, unpulled position at a fixed scale of 1000; kinds 34 and 35 anchor
        // at 0.75 across the width, others at the centre.
        v.TransAnim(set, e.Frame, anchor, BloodScale, flask ? SideAnchor : Middle, Middle);
    }

    private static void Portal(View v, Effect e)
    {
        // The alpha argument is Size truncated to an int and read out of 255: 255 is fully opaque,
        // 51 gives 0.2.
        v.Set(PortalSet, e.Frame, v.Pulled(e.Position, 0), PortalHalf, PortalHalf, ModeAlpha,
            (int)e.Size);
    }

    private static void Shield(View v, Effect e)
    {
        // Without a seen target, no shield is drawn.
        if (SeenCreature(v, e) is not { } target)
        {
            return;
        }

        // Drawn above the target's head.
        var above = target.Position;
        // The Y is the creature's position plus its height plus 200.
        above.Y = (float)(target.Height + ShieldLift + target.Position.Y);
        // Here too, Size is the alpha argument out of 255.
        v.Set(ShieldSet, e.Frame, v.Pulled(above, 0), ShieldHalf, ShieldHalf, ModeAlpha, e.Size);
    }

    /// <summary>The creature an effect targets, while it is seen.</summary>
    private static Creature? SeenCreature(View v, Effect e)
    {
        // Only indices 0 to 199 reach the creature table; any other target gives no creature.
        if (e.Target is < 0 or >= 200)
        {
            return null;
        }

        var target = v.Context.Creatures[e.Target];
        // Free slots (InUse 0) give no creature, and unless the view has its own camera, neither
        // does the creature the camera follows.
        return target is { InUse: not 0 } &&
               (v.Context.View.OwnCamera || v.Context.View.CameraMan != e.Target)
            ? target
            : null;
    }

    /// <summary>
    /// No seen target, or a DeathState of 3 or more, draws nothing.
    /// </summary>
    private static void Master(View v, Effect e)
    {
        // The master is not drawn once it is dying.
        if (SeenCreature(v, e) is not { DeathState: < MasterDying } target)
        {
            return;
        }

        var above = target.Position;
        above.Y = (float)(target.Height + MasterLift + target.Position.Y);
        var size = v.Context.MasterSize;
        var width = size.Item1;
        var height = size.Item2;
        // The size is cast through int to byte before dividing by 256, so in an unchecked context
        // only its low eight bits count: 128 gives 0.5, 256 gives 0 and 300 gives 44/256.
        v.Own(SceneSprite.TwistedMaster, v.Pulled(above, 0), MasterTimes * width,
            MasterTimes * height, SceneSpriteBlend.Translucent, (byte)(int)e.Size / TransWeights);
    }

    private static void Plasma(View v, Effect e)
    {
        // Extra indexes the plasma bitmaps; out of range, nothing is drawn.
        if (e.Extra < 0 || e.Extra >= v.Context.Plasmas.Count)
        {
            return;
        }

        // Only drawn at least 768 units in front of the camera.
        if (Rain.ToView(v.Camera, e.Position).Z < PlasmaNearest)
        {
            return;
        }

        var bitmap = v.Context.Plasmas[e.Extra];
        // The size is worked in double as the bitmap size times Rise over 128: 64 wide at rise 256
        // gives 128.
        var width = (float)((double)bitmap.Width * bitmap.Rise * PlasmaSizeShare);
        var height = (float)((double)bitmap.Height * bitmap.Rise * PlasmaSizeShare);
        // Opacity is 48 / 256 = 0.1875 on the 25% table.
        v.Own(SceneSprite.Bitmap(e.Extra), v.Pulled(e.Position, PullLarge), width, height,
            SceneSpriteBlend.Translucent, PlasmaWeight / TransWeights);
    }

    private static void Blind(View v, Effect e)
    {
        var at = e.Position;
        // The burst is pulled 512 towards the camera.
        v.Set(BlindSet, e.Frame, v.Pulled(at, PullDispel), BlindHalf, BlindHalf, ModeAlpha,
            FullAlphaArgument);
    }

    private static void GasBall(View v, Effect e)
    {
        // Unlike Set, which wraps frames, a frame outside the gas set is skipped here. Only phase
        // 1 of kind 90 draws.
        if (e.Phase != 1 || e.Kind != GasBallKind || e.Frame < 0 ||
            e.Frame >= v.Seams.FrameCount(GasSet))
        {
            return;
        }

        var at = Tip(e);
        v.Set(GasSet, e.Frame, v.Pulled(at, PullLarge), GasHalf, GasHalf, ModeAlpha,
            FullAlphaArgument);
    }

    private static void Fist(View v, Effect e)
    {
        if (e.Phase == 1)
        {
            v.Set(BurstSet, e.Frame, v.Pulled(e.Position, PullLarge), BurstHalf, BurstHalf,
                ModeAlpha, FullAlphaArgument);
            return;
        }

        // The fist glows at its tracked body's position.
        if (e.Body != null)
        {
            // Outside phase 1, a glow is drawn only when there is a body.
            v.Glow(SceneGlow.Fist, v.Pulled(e.Body.Position, 0), e.Size * e.Scale);
        }
    }

    private static void Skull(View v, Effect e)
    {
        if (e.Body != null)
        {
            // Phase 1 pulls the glow 256; other phases leave it at the body. Its size is Scale
            // times 768.
            v.Glow(SceneGlow.Skull, v.Pulled(e.Body.Position, e.Phase == 1 ? PullLarge : 0),
                e.Scale * SkullGlowSize);
        }
    }

    private static void Sphere(View v, Effect e)
    {
        // After the first phase, the glow lasts only the body's first frames.
        if (e.Body is { } ball && (e.Phase == 0 || ball.Frame < SphereGlowFrames))
        {
            // Phase 0 always glows; later phases glow only for body frames 0 to 9.
            v.Glow(SceneGlow.Disc, v.Pulled(e.Body.Position, 0), e.Size);
        }
    }

    private static void Eye(View v, Effect e)
    {
        if (e.Body != null)
        {
            v.Glow(SceneGlow.Eye, v.Pulled(e.Body.Position, 0), EyeGlow);
        }
    }

    private static void Nuke(View v, Effect e)
    {
        if (e.Body is not { } body)
        {
            return;
        }

        // The compressed blast is anchored at the body's raw position at scale 3072; the
        // uncompressed one is drawn there unpulled.
        if (e.Phase == 0)
        {
            if (v.Context.SetPicture(NukeBlastSet).Compressed)
            {
                v.TransAnim(NukeBlastSet, e.Frame, body.Position, NukeBlastScale, Middle, Middle);
            }
            else
            {
                v.Set(NukeBlastSet, e.Frame, v.Pulled(body.Position, 0), NukeBlastHalf,
                    NukeBlastHalf, ModeOpaque, FullAlphaArgument);
            }

            // The glow is pulled 8 units towards the camera, in front of the blast.
            v.Glow(SceneGlow.Nuke, v.Pulled(body.Position, PullSmall), NukeGlowSize);
            return;
        }

        // Only phase 1 draws a ring. A frame of -1 is turned away here, since TryFrame would
        // otherwise wrap it to the set's last frame.
        if (e.Phase != 1 || e.Frame == -1)
        {
            return;
        }

        var bitmap = v.Context.SetPicture(NukeRingSet);
        if (bitmap.Compressed)
        {
            // A compressed ring scales by 16 per unit of bitmap width; an uncompressed one passes
            // eight times its width and height.
            v.TransAnim(NukeRingSet, e.Frame, body.Position, NukeRingScaleTimes * bitmap.Width,
                Middle, Middle);
        }
        else
        {
            v.Set(NukeRingSet, e.Frame, v.Pulled(body.Position, 0), NukeRingTimes * bitmap.Width,
                NukeRingTimes * bitmap.Height, ModeOpaque, FullAlphaArgument);
        }
    }

    /// <summary>The buffer an effect's sprites are added to, and what they are drawn
    /// with.</summary>
    private readonly record struct View(List<SceneSprite> Sprites, IEffectSeams Seams, Vec3 Forward,
        CameraState Camera, EffectDrawContext Context, Action<TransAnimDraw>? TransAnims)
    {
        /// <summary>
        /// Adds a sprite that scales about its own anchor. Without the host to draw it,
        /// its frame is drawn as built.
        /// </summary>
        public void TransAnim(int item, int index, Vec3 at, float scale, float anchorX,
            float anchorY)
        {
            // With no frames in the set, nothing is drawn either way.
            if (!TryFrame(item, index, out var frame))
            {
                return;
            }

            var pending = new TransAnimDraw(at, item, frame, scale, anchorX, anchorY);
            // With a host callback the draw goes only to it, and nothing enters the list.
            if (TransAnims != null)
            {
                TransAnims(pending);
                return;
            }

            // Without one the sprite is built here; a null result adds nothing.
            if (pending.Sprite(Camera, Context.SetPicture(item)) is { } sprite)
            {
                Sprites.Add(sprite);
            }
        }

        /// <summary>Adds one of an effect's own sprites.</summary>
        public void Own(int item, SceneVec3 at, float halfWidth, float halfHeight,
            SceneSpriteBlend blend, float opacity) =>
            Sprites.Add(new SceneSprite(at, item, 0, Width: halfWidth * 2,
                Height: halfHeight * 2, Blend: blend, Alpha: opacity));

        /// <summary>
        /// An effect's position, pulled back towards the camera along its own axis by
        /// <paramref name="by"/>.
        /// </summary>
        public SceneVec3 Pulled(Vec3 at, float by) => new(
            at.X - (Forward.X * by),
            at.Y - (Forward.Y * by),
            at.Z - (Forward.Z * by));

        /// <returns>False when the effect has no frames of the set to draw.</returns>
        public bool TryFrame(int item, int index, out int frame)
        {
            var count = Seams.FrameCount(item);
            // The double modulo wraps any index into 0 to count - 1, negatives included: with 4
            // frames, index 9 gives 1 and index -1 gives 3. With no frames the frame is 0 and the
            // result false, so callers must test the result.
            frame = count > 0 ? ((index % count) + count) % count : 0;
            return count > 0;
        }

        /// <summary>Adds one of an effect's sprites, unless it has no frames.</summary>
        public void Set(int item, int index, SceneVec3 at, float halfWidth, float halfHeight,
            int mode, float alpha = FullAlphaArgument, float turn = 0)
        {
            if (!TryFrame(item, index, out var frame))
            {
                return;
            }

            var (blend, opacity) = BlendOf(mode, alpha);
            // Set passes twice each half-size.
            Sprites.Add(new SceneSprite(at, item, frame, halfWidth * 2, halfHeight * 2, blend,
                opacity, Turn: turn));
        }

        /// <summary>Adds one of a spell's glows.</summary>
        public void Glow(SceneGlow glow, SceneVec3 at, float size) =>
            Sprites.Add(new SceneSprite(at, SceneSprite.Glow(glow), 0, Width: size,
                Height: size, Blend: SceneSpriteBlend.ClippedAdditive, Alpha: OpaqueAlpha));
    }

    #endregion
}
