namespace QUAVIRA.Core.SpellAnimation;

using QUAVIRA.Core.Collision;
using QUAVIRA.Core.Particles;
using QUAVIRA.Core.Physics;

/// <summary>
/// Effects that stay over their body: the lightning and zap arcs, the
/// light beam, the flare where a shot ends, the portal and the scream.
/// </summary>
public sealed class BeamEffects
{
    private readonly EffectTable _effects;
    private readonly QUAVIRA.Core.Creatures.CreatureTable _creatures;
    private readonly EffectSteering _steering;
    private readonly IEffectSeams _seams;

    // Travelling kinds by number.
    private const int Move = 1;
    private const int Turn = 2;
    private const int Spin = 3;
    private const int Stop = 4;

    // Frame sets by number.
    private const int LightningSet = 36;
    private const int ZapSet = 31;
    private const int BeamSet = 33;
    private const int FlareSet = 15;

    // Particle emitters.
    private static readonly EmitterStart SteamEmitter = new(25, 88, -1, -1, EmitterFlags.Endless, 1f);
    private static readonly EmitterStart SparkEmitter = new(3, -1, -1, -1, EmitterFlags.None, 1f);
    private static readonly EmitterStart FlareEmitter = new(16, 88, -1, -1, EmitterFlags.None, 1f);
    private static readonly EmitterStart ScreamEmitter = new(14, 73, 45, -1, EmitterFlags.None, 1f);

    // The portal's frame set, the build-up on what an arc touches, the
    // margins arcs and beams stop short by, and the flare's, portal's and
    // scream's measures.
    private const int PortalSet = 4;
    private const float BuildReach = 0f;
    private const float BuildStrength = 2f;
    private const double ZapMargin = -512d;
    private const float BeamReach = 28672f;
    private const float BeamMargin = -512f;
    private const float FlareGrowth = 48f;
    private const float PortalShare = 0.5f;
    private const float PortalGlow = 255f;
    private const float ScreamTime = 8f;

    public BeamEffects(EffectTable effects, QUAVIRA.Core.Creatures.CreatureTable creatures, EffectSteering steering, IEffectSeams seams)
    {
        _effects = effects;
        _creatures = creatures;
        _steering = steering;
        _seams = seams;
    }

    /// <summary>
    /// Runs a lightning arc: re-aims it, cuts it short at the model it
    /// meets, starts a spark for kind 2, builds up the spell on the
    /// creature it touches and steps its frames until its time runs out.
    /// </summary>
    public void Lightning(Effect e, bool authority)
    {
        var length = _seams.FrameCount(LightningSet);
        _steering.Reaim(e);
        var tip = Steam(e, _steering.LineHit(e));
        // The arc is rebuilt from where it stands along its corrected way.
        var built = e.Position;
        tip = VectorMath.Sum(VectorMath.Scale(e.Direction, e.Travel), built);
        // A model may pull the tip back. The travel is then reset to the remaining distance from
        // built to tip.
        var met = _seams.ModelHit(e.Body, built, ref tip, e.Owner, e.Target, (short)e.Flags, out _);
        if (met != -1)
        {
            var through = VectorMath.Delta(built, tip);
            e.Travel = (float)VectorMath.Magnitude(through);
            if (X87.Above(0d, e.Travel))
            {
                e.Travel = 0f;
            }
            e.Direction = VectorMath.Normalized(through);
        }
        // Once the time left in Word44 can no longer cover a frame, the emitters are closed and
        // the state set to 2.
        if (Expired(e, tip, stopsSpark: true))
        {
            return;
        }
        // Phase 0 is the first frame. Kind 2 gets a spark emitter facing back along the arc.
        if (e.Phase == 0)
        {
            if (e.Kind == 2)
            {
                e.Aux0 = _seams.Emit(SparkEmitter, tip, default);
                tip = VectorMath.Negated(e.Direction);
                _seams.UpdateEmitter(e.Aux0, Turn, tip, tip);
            }
            e.Frame = 0;
            e.Phase = 1;
        }
        else if (e.Phase != 1)
        {
            return;
        }
        // State 0 holds while the arc runs.
        e.State = 0;
        _seams.UpdateEmitter(e.Aux0, Spin, tip, VectorMath.Negated(e.Direction));
        // Negative met, meaning nothing or a model with no creature, builds nothing.
        BuildUp(e, met, authority);
        Flicker(e, length);
    }

    /// <summary>
    /// A zap: the same held arc as a lightning, stopping a margin short of
    /// what it meets and with no spark of its own.
    /// </summary>
    public void Zap(Effect e, bool authority)
    {
        _steering.Reaim(e);
        var tip = Steam(e, _steering.LineHit(e));
        var built = e.Position;
        tip = VectorMath.Sum(VectorMath.Scale(e.Direction, e.Travel), built);
        // Kept before ModelHit moves the tip, so CutTravel can measure how far it was pulled back.
        var wanted = tip;
        var met = _seams.ModelHit(e.Body, built, ref tip, e.Owner, e.Target, (short)e.Flags, out _);
        if (met != -1)
        {
            // The margin is negative, so it adds back 512. Travel 4000 pulled back 1000 becomes
            // 3512.
            CutTravel(e, wanted, tip, ZapMargin);
        }
        if (Expired(e, tip, stopsSpark: false))
        {
            return;
        }
        if (e.Phase == 0)
        {
            e.Frame = 0;
            e.Phase = 1;
        }
        else if (e.Phase != 1)
        {
            return;
        }
        e.State = 0;
        BuildUp(e, met, authority);
        Flicker(e, _seams.FrameCount(ZapSet));
    }

    /// <summary>
    /// Raises, moves or ends the steam at the tip of the arc, as the line
    /// test reports. Returns the tip.
    /// </summary>
    private Vec3 Steam(Effect e, int line)
    {
        var tip = VectorMath.Sum(VectorMath.Scale(e.Direction, e.Travel), e.Position);
        // When this bit of the line test is set, the steam starts once (Aux1 0 means none) or
        // follows the tip. Otherwise it is closed.
        if ((line & 0x1000_0000) != 0)
        {
            if (e.Aux1 == 0)
            {
                e.Aux1 = _seams.Emit(SteamEmitter, tip, default);
            }
            else
            {
                _seams.UpdateEmitter(e.Aux1, Move, tip, default);
            }
        }
        else if (e.Aux1 != 0)
        {
            _seams.UpdateEmitter(e.Aux1, Stop, default, default);
            e.Aux1 = 0;
        }
        return tip;
    }

    // Shortens the travel by how far short of the wanted tip it was
    // stopped, less the margin, and never below nothing.
    private static void CutTravel(Effect e, Vec3 wanted, Vec3 reached, double margin)
    {
        var shortened = VectorMath.Delta(reached, wanted);
        e.Travel = (float)(e.Travel - (VectorMath.Magnitude(shortened) + margin));
        if (X87.Above(0d, e.Travel))
        {
            e.Travel = 0f;
        }
    }

    private bool Expired(Effect e, Vec3 tip, bool stopsSpark)
    {
        // The test is strict, so time left equal to one frame ends the effect now.
        if (e.Word44 > _effects.FrameMs)
        {
            e.Word44 -= _effects.FrameMs;
            return false;
        }
        if (stopsSpark)
        {
            _seams.UpdateEmitter(e.Aux0, Stop, tip, tip);
        }
        _seams.UpdateEmitter(e.Aux1, Stop, tip, tip);
        if (stopsSpark)
        {
            e.Aux0 = 0;
        }
        e.Aux1 = 0;
        e.State = 2;
        e.Spell = -1;
        e.Word44 = 0;
        return true;
    }

    // Builds up the spell on the creature the arc touched, at three
    // quarters of its height.
    private void BuildUp(Effect e, int met, bool authority)
    {
        if (met < 0 || !authority)
        {
            return;
        }
        var hit = _creatures[met];
        var at = hit.Position;
        // Height 2048 at Y 0 builds up at 1536.
        at.Y = (float)(hit.Height * 0.75 + hit.Position.Y);
        _seams.AccumulateSpell(e.Spell, e.Owner, met, at, BuildReach, BuildStrength);
    }

    private static void Flicker(Effect e, int length)
    {
        e.Frame++;
        // Frames loop back to 0 at the set's length.
        if (e.Frame >= length)
        {
            e.Frame = 0;
        }
    }

    /// <summary>
    /// A light beam at its full reach, cut short a margin before the model
    /// it strikes, stepping its frames.
    /// </summary>
    public void LightBeam(Effect e)
    {
        var length = _seams.FrameCount(BeamSet);
        // Reset to full reach each frame, so the beam regrows as soon as nothing blocks it.
        e.Travel = BeamReach;
        _steering.LineHit(e);
        var from = e.Position;
        var through = VectorMath.Sum(VectorMath.Scale(e.Direction, e.Travel), from);
        var reached = through;
        _seams.ModelHit(e.Body, from, ref through, e.Owner, e.Target, (short)e.Flags, out var strikes);
        // Only the strike flag matters here. The returned index is not used.
        if (strikes)
        {
            // 28672 reach stopped 20000 short gives 28672 − 20000 + 512 = 9184.
            CutTravel(e, reached, through, BeamMargin);
        }
        if (e.Phase == 0)
        {
            e.Frame = 0;
            e.Phase = 1;
        }
        else if (e.Phase != 1)
        {
            return;
        }
        e.State = 0;
        Flicker(e, length);
    }

    /// <summary>
    /// The flare at the end of a shot: it starts at size 32, lands the
    /// spell where it arrived, then grows by 48 and steps two frames each
    /// tick until its frames run out.
    /// </summary>
    public void Flare(Effect e, bool authority)
    {
        if (e.Phase == 0)
        {
            e.State = 1;
            e.Phase = 1;
            e.Frame = 0;
            e.Size = 32f;
            var arrived = VectorMath.Sum(VectorMath.Scale(e.Direction, e.Travel), e.Position);
            e.Aux0 = _seams.Emit(FlareEmitter, arrived, default);
            if (e.Spell != -1)
            {
                if (authority)
                {
                    _seams.LandSpell(e.Spell, e.Owner, e.Target, arrived);
                }
                e.Spell = -1;
            }
        }
        else if (e.Phase == 1)
        {
            var last = _seams.FrameCount(FlareSet);
            // Runs once per game frame counted this tick, so a slow tick catches up. A 16-frame
            // set ends after 8 steps at size 32 + 384 = 416.
            for (var step = 0; step < _effects.FrameCount; step++)
            {
                e.Frame += 2;
                e.Size = (float)(e.Size + 48d);
                if (e.Frame >= last)
                {
                    e.State = 2;
                    e.Frame = 0;
                    break;
                }
            }
        }
    }

    /// <summary>
    /// The portal: loops its frames, glows up to full over its first two
    /// seconds, lands the spell after three seconds and ends after six.
    /// </summary>
    public void Portal(Effect e, bool authority)
    {
        var length = _seams.FrameCount(PortalSet);
        for (var step = 0; step < _effects.FrameCount; step++)
        {
            e.Frame++;
            if (e.Frame >= length)
            {
                e.Frame = 0;
            }
        }
        // Glow uses the time before this frame is added. At 1 s the size is 127.5, and from 2 s on
        // it stays at 255.
        var glow = (float)(e.Length * 0.5);
        e.Size = X87.BitsAbove(glow, 1f) ? PortalGlow : (float)(glow * 255d);
        e.Length = (float)(_effects.FrameSeconds + (double)e.Length);
        if (X87.BitsAbove(e.Length, 3f) && e.Spell != -1)
        {
            if (authority)
            {
                _seams.LandSpell(e.Spell, e.Owner, e.Target, e.Position);
            }
            // Cleared on every peer, so the portal lands its spell only once.
            e.Spell = -1;
        }
        if (X87.BitsAbove(e.Length, 6f))
        {
            e.State = 2;
        }
    }

    /// <summary>
    /// The scream: an emitter started once at the effect's position facing
    /// its way, kept on it as it is re-aimed, and closed after eight
    /// seconds.
    /// </summary>
    public void Scream(Effect e)
    {
        if (e.Phase == 0)
        {
            e.Aux0 = _seams.Emit(ScreamEmitter, e.Position, e.Direction);
            e.Phase = 1;
        }
        // Length counts the seconds since the scream began.
        e.Length = (float)(_effects.FrameSeconds + (double)e.Length);
        _steering.Reaim(e);
        _seams.UpdateEmitter(e.Aux0, Move, e.Position, default);
        _seams.UpdateEmitter(e.Aux0, Turn, default, e.Direction);
        if (!X87.BitsBelow(e.Length, ScreamTime))
        {
            _seams.UpdateEmitter(e.Aux0, Stop, e.Direction, e.Direction);
            e.Aux0 = 0;
            e.State = 2;
        }
    }
}
