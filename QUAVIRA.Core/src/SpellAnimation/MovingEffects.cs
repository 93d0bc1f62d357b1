using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.Particles;

namespace QUAVIRA.Core.SpellAnimation;

/// <summary>
/// The moving spell-effect animators (EFFECTS.TXT §"MovingObject", <c>CEffect::MovingObject</c>
/// in EFFECTS.CPP:2051, tick dispatch in its <c>switch (mType)</c> at EFFECTS.CPP:2133). Like
/// every other effect animator, these mutate their own effect, schedule emitters and bursts
/// through <see cref="IEffectSeams"/>, and draw nothing: the view leg reads positions and frames.
/// </summary>
public sealed class MovingEffects
{
    // mspell.cpp:1088-1091 — MagicMissile's emitter set (WW_Effects.h emitterList[17..18]).
    private static readonly EmitterStart MissileTrail = new(17, 89, 90, 91, EmitterFlags.None, 1.0f);
    private static readonly EmitterStart MissileSpark = new(18, 89, 90, 91, EmitterFlags.None, 1.0f);
    private static readonly EmitterStart SkullTrail = new(28, 73, 77, -1, EmitterFlags.None, 1.0f);
    private static readonly EmitterStart SkullBurst = new(29, 77, -1, -1, EmitterFlags.None, 1.0f);
    private static readonly EmitterStart CloudEmitter = new(12, 80, 76, -1, EmitterFlags.None, 1.0f);
    private static readonly EmitterStart GasEmitter = new(13, 81, -1, -1, EmitterFlags.None, 1.0f);
    private static readonly EmitterStart GasPuff = new(22, 88, -1, -1, EmitterFlags.None, 1.0f);
    private static readonly EmitterStart GasCloud = new(23, 2, -1, -1, EmitterFlags.None, 1.0f);

    /// <summary>
    /// Converts the frame time from milliseconds to seconds for Travel. For example, 40 ms at speed
    /// 500 adds 40 × 0.001 × 500 = 20 to Travel.
    /// </summary>
    private const double MsToSeconds = 0.001;
    /// <summary>
    /// Command passed to UpdateEmitter to stop a trail. Each caller then sets Aux0 to 0, so a
    /// stopped handle is not moved or stopped again.
    /// </summary>
    private const int EmitterStop = 4;
    private const int EmitterMove = 1;
    private const int MissileSet = 35;
    private const int FadeSet = 30;
    private const int SparkSet = 29;
    private const int SpikeFlightSet = 27;
    private const int SpikeEndSet = 34;
    private const int LightFlightSet = 21;
    private const int LightEndSet = 22;
    private const int NukeFlightSet = 5;
    private const int NukeEndSet = 6;
    private const double CollapseDrop = -1024.0;
    /// <summary>
    /// Applied once per step in flight. For example, a size of 1024 reaches the 512 floor after
    /// eight steps and stays there.
    /// </summary>
    private const float FistShrink = -64.0f;
    private const float FistFloor = 512.0f;
    /// <summary>
    /// Sphere's flight size follows its scale. For example, a scale of 0.5 gives 0.5 × 768 = 384.
    /// </summary>
    private const float DiscSize = 768.0f;
    /// <summary>
    /// Light charges from its starting size. From 0 it reaches 512 after four steps of 128.
    /// </summary>
    private const float LightGrowth = 128.0f;
    private const float LightFull = 512.0f;
    private const int GasSet = 25;
    /// <summary>
    /// Cylinder growth stops at this scale. The first shrink step below it ends the effect.
    /// </summary>
    private const double CylinderFull = 0.6;
    private const int Spew = 35;

    private readonly EffectTable effects;
    private readonly CreatureTable creatures;
    private readonly EffectSteering steering;
    private readonly GameRandom random;
    private readonly IEffectSeams seams;

    public MovingEffects(
        EffectTable effects,
        CreatureTable creatures,
        EffectSteering steering,
        GameRandom random,
        IEffectSeams seams)
    {
        this.effects = effects;
        this.creatures = creatures;
        this.steering = steering;
        this.random = random;
        this.seams = seams;
    }

    // EFFECTS.CPP:2083-2095 — the flight leg every mover shares: advance the travel budget,
    // steer, and track the target.
    private void Fly(Effect e)
    {
        // Travel is summed in double and then narrowed to float. Small per-frame gains are rounded
        // on every call.
        e.Travel = (float)((effects.FrameMs * MsToSeconds) * e.Speed + e.Travel);
        EffectSteering.Step(e);
        steering.Track(e);
    }

    // EFFECTS.CPP:2098-2116 — MagicMissile: flight trailed by the missile emitter; on impact
    // the sparks burst, the emitter stops and the shot plays its set (SetNo 35) once.
    public void MagicMissile(Effect e)
    {
        // The set length is read on every call, even in flight, where it is not used.
        var frames = seams.FrameCount(MissileSet);
        if (e.Phase == 0)
        {
            // Aux0 of 0 means there is no trail yet. The emitter is created on the first flight
            // tick and its handle kept until impact.
            if (e.Aux0 == 0)
            {
                e.Aux0 = seams.Emit(MissileTrail, e.Position);           // :2099-2104
            }

            Fly(e);                                                       // :2107
            // Moved after Fly, so the trail sits at this tick's new position.
            seams.UpdateEmitter(e.Aux0, EmitterMove, e.Position);         // :2110

            if (steering.MoveHit(e) != 0)                                 // :2113
            {
                e.State = 1;                                              // :2115
                e.Phase = 1;
                // The spark burst's handle is not kept. Only the trail needs a later stop.
                seams.Emit(MissileSpark, e.Position);                     // :2116
                seams.UpdateEmitter(e.Aux0, EmitterStop);                 // :2117
                e.Aux0 = 0;
            }
        }
        else if (e.Phase == 1)                                            // :2119
        {
            PlayOnce(e, frames);                                          // :2121-2136
        }
    }

    // EFFECTS.CPP:2141-2174 — Burn: flies as the fire model, then drops 1024 WLD units into
    // the ground model and plays its collapse until the frames are exhausted.
    public void Burn(Effect e)
    {
        if (e.Phase == 0)
        {
            Fly(e);

            // FrameCount is the number of simulation steps covered by this call. Per-step work
            // repeats that many times, and a count of 0 advances nothing.
            for (var i = 0; i < effects.FrameCount; i++)                  // :2154-2156
            {
                seams.AnimateTextures(e.Body);
            }

            if (steering.MoveHit(e) != 0)                                 // :2158
            {
                e.State = 1;
                e.Phase = 1;                                              // :2160

                // Phase 1 counts Frame down to 0. If StartCollapse returns 0, Frame starts at -1
                // and the effect ends on its first collapse step.
                e.Frame = seams.StartCollapse(e.Body) - 1;

                // :2165-:2167 — the explosion model appears 1024 units below the scorch;
                // only the height changes (the X/Z from the strike are kept).
                e.Body.Position = new Vec3(
                    e.Body.Position.X, (float)(e.Body.Position.Y + CollapseDrop), e.Body.Position.Z);
            }
        }
        else if (e.Phase == 1)                                            // :2168
        {
            for (var i = 0; i < effects.FrameCount; i++)                  // :2176-2188
            {
                seams.AnimateTextures(e.Body);

                // The check comes before the decrement, so frame 0 is still animated once before
                // the effect ends.
                if (e.Frame <= 0)                                         // :2182
                {
                    e.State = 2;
                    e.Frame = 0;
                    return;
                }

                e.Frame--;
            }
        }
    }

    // EFFECTS.CPP:2193-2224 — Fist: fly while the looping model shrinks to its floor; on
    // impact the punch set (SetNo 30) plays once.
    public void Fist(Effect e)
    {
        if (e.Phase == 0)
        {
            Fly(e);

            for (var i = 0; i < effects.FrameCount; i++)                  // :2207
            {
                e.Body.Frame++;                                           // :2213

                // EFFECTS.CPP:1447-1462 — model 0 loops: reset on running past its end.
                LoopModel(e, EffectModelKind.Fist);
                e.Size = (float)((double)e.Size + FistShrink);            // :2216
                // Clamps so the size never goes under 512.
                if (X87.BitsBelow(e.Size, FistFloor))                     // :2217
                {
                    e.Size = FistFloor;                                   // :2218
                }
            }

            if (steering.MoveHit(e) != 0)                                 // :2221
            {
                e.State = 1;
                e.Phase = 1;
            }
        }
        else if (e.Phase == 1)                                            // :2225
        {
            PlayOnce(e, seams.FrameCount(FadeSet));                       // :2226-2240
        }
    }

    /// <summary>
    /// EFFECTS.CPP:1447-1462: a model that loops resets to its first frame once its animation
    /// has run past its end — <c>startFrame = anim.GetStart(); pEffect-&gt;frame = startFrame;
    /// if (endFrame &lt; pEffect-&gt;pBody-&gt;frame) pEffect-&gt;pBody-&gt;frame = startFrame;</c>.
    /// </summary>
    private void LoopModel(Effect e, EffectModelKind model, bool second = false)
    {
        var (start, end) = seams.ModelFrames(model, second);
        // The comparison is strict, so the end frame itself still shows. The frame resets to start
        // only once it runs past end.
        if (end < e.Body.Frame)
        {
            e.Body.Frame = start;
        }
    }

    // EFFECTS.CPP:2231-2290 — Skull: flight trailed by the skull emitter, the model looping;
    // on impact the burst fires and the model swells 0.3 per tick past 3.0 before shrinking
    // 0.3 per tick to 0.1 and ending — set to state 2 directly, never lingering.
    public void Skull(Effect e)
    {
        if (e.Phase == 0)
        {
            // This is the same order as Fly, with the trail created between the Travel update and
            // the steering step.
            e.Travel = (float)((effects.FrameMs * MsToSeconds) * e.Speed + e.Travel);  // :2243
            if (e.Aux0 == 0)                                              // :2244
            {
                e.Aux0 = seams.Emit(SkullTrail, e.Position);              // :2249
            }

            EffectSteering.Step(e);                                       // :2254
            steering.Track(e);                                            // :2255
            seams.UpdateEmitter(e.Aux0, EmitterMove, e.Position);         // :2257

            e.Body.Frame++;                                               // :2261
            LoopModel(e, EffectModelKind.Skull);                          // :2262-2267

            if (steering.MoveHit(e) != 0)                                 // :2270
            {
                seams.UpdateEmitter(e.Aux0, EmitterStop);
                seams.Emit(SkullBurst, e.Position);                       // :2273
                e.Aux0 = 0;
                e.State = 1;
                e.Phase = 1;
                // After impact, Extra is the swell direction: 0 while growing, 1 while shrinking.
                e.Extra = 0;                                              // :2276
            }

            // Forced to 1 on every flight tick, so the swell always starts from 1.0. It passes 3.0
            // at about 3.1 after seven ticks.
            e.Scale = 1.0f;                                               // :2281
        }
        else if (e.Phase == 1)                                            // :2284
        {
            // This phase has no FrameCount loop, so the swell and shrink move once per call, not
            // once per step.
            if (e.Extra == 0)                                             // :2286
            {
                e.Scale = (float)(e.Scale + 0.3);                         // :2290

                // EFFECTS.CPP:2292-2293 — `> 3` is outside the STORE; `>= .1` is a store.
                if (X87.BitsAbove(e.Scale, 3.0f))
                {
                    e.Extra = 1;
                }
            }
            else
            {
                // The end test uses the double value before it is narrowed to float.
                var shrunk = e.Scale + -0.3;                              // :2299
                e.Scale = (float)shrunk;
                if (!X87.AboveOrEqual(shrunk, 0.1))                       // :2300
                {
                    e.State = 2;                                          // :2303
                    e.Scale = 0.1f;
                }
            }
        }
    }

    // Sphere: flies as the looping disc model, growing to full scale; on impact it turns into
    // the sphere model and keeps growing through the sphere's frames, then shrinks 0.05 per
    // tick while stepping two frames at a time, ending once the scale is no longer above 0.1.
    public void Sphere(Effect e)
    {
        switch (e.Phase)
        {
            case 0:
                Fly(e);

                for (var i = 0; i < effects.FrameCount; i++)
                {
                    e.Body.Frame++;
                    LoopModel(e, EffectModelKind.Disc);
                    seams.AnimateTextures(e.Body);
                    Grow(e);
                    // Size is recomputed from the current scale on every step.
                    e.Size = (float)(e.Scale * (double)DiscSize);
                }

                if (steering.MoveHit(e) != 0)
                {
                    seams.SetModel(e.Body, EffectModelKind.Sphere);
                    // Item1 is the sphere's start frame, and Item2 below is its end frame.
                    e.Body.Frame = seams.ModelFrames(EffectModelKind.Sphere, false).Item1;
                    e.Phase = 1;
                    e.State = 1;
                }

                break;

            case 1:
                for (var i = 0; i < effects.FrameCount; i++)
                {
                    seams.AnimateTextures(e.Body);
                    e.Body.Frame++;
                    Grow(e);
                    // Growth carries on from the disc's scale. Passing the end frame moves to
                    // phase 2, and the remaining steps of this call are dropped.
                    if (seams.ModelFrames(EffectModelKind.Sphere, false).Item2 < e.Body.Frame)
                    {
                        e.Phase = 2;
                        return;
                    }
                }

                break;

            case 2:
                for (var i = 0; i < effects.FrameCount; i++)
                {
                    seams.AnimateTextures(e.Body);
                    // Two frames per step. The loop reset below uses the model's second frame
                    // range and runs only after the scale check.
                    e.Body.Frame += 2;
                    var shrunk = e.Scale + -0.05;
                    e.Scale = (float)shrunk;
                    // From full scale, 0.05 per step brings the scale to about 0.1 after roughly
                    // eighteen steps.
                    if (!X87.Above(shrunk, 0.1))
                    {
                        e.State = 2;
                        return;
                    }

                    LoopModel(e, EffectModelKind.Sphere, true);
                }

                break;
        }
    }

    // One growth step of the sphere: 0.05 per tick, capped at full scale.
    private static void Grow(Effect e)
    {
        // From 0, the scale reaches the 1.0 cap after twenty steps.
        e.Scale = (float)(e.Scale + 0.05);
        if (X87.BitsAbove(e.Scale, 1.0f))
        {
            e.Scale = 1.0f;
        }
    }

    // Sparkball: in flight a random size (512, 768 or 1024) and a random frame each tick; on
    // impact the sparks burst and the spark set plays once.
    public void Sparkball(Effect e)
    {
        if (e.Phase == 0)
        {
            // Size is drawn before frame. Reordering the draws changes the shared random sequence
            // for everything after this point.
            e.Size = (random.Next(3) switch { 0 => 512.0f, 1 => 768.0f, _ => 1024.0f }); // :2315-2316
            e.Frame = random.Next(4);                                     // :2317

            Fly(e);                                                       // :2319

            if (steering.MoveHit(e) != 0)                                 // :2322
            {
                e.Phase = 1;
                e.Frame = 0;
                e.State = 1;
                e.Extra = 0;
                seams.Burst(30, e.Position);                              // :2326
            }

            // Reset on every flight tick, so the impact set always plays at scale 1.
            e.Scale = 1.0f;                                               // :2337
        }
        else if (e.Phase == 1)                                            // :2340
        {
            PlayOnce(e, seams.FrameCount(SparkSet));                      // :2342-2355
        }
    }

    // EFFECTS.CPP:2361-2398 — Spikeball: flight frames wrap back to frame five; on impact the
    // end set plays once at size 128.
    public void Spikeball(Effect e)
    {
        var length = seams.FrameCount(SpikeEndSet);

        if (e.Phase == 0)
        {
            Fly(e);                                                       // :2370

            var flightLength = seams.FrameCount(SpikeFlightSet);          // :2374
            for (var i = 0; i < effects.FrameCount; i++)                  // :2375-2382
            {
                e.Frame++;
                if (e.Frame >= flightLength)
                {
                    // Frames 0–4 play only once at the start of flight. For example, with a length
                    // of 12, frame 11 steps to 12 and wraps to 5.
                    e.Frame = 5;
                }
            }

            if (steering.MoveHit(e) != 0)                                 // :2385
            {
                e.State = 1;
                e.Frame = 0;
                e.Phase = 1;
            }
        }
        else if (e.Phase == 1)                                            // :2389
        {
            for (var i = 0; i < effects.FrameCount; i++)                  // :2391-2398
            {
                // Set on every step of the end set, overriding the flight size.
                e.Size = 128.0f;                                          // :2393
                e.Frame++;

                if (e.Frame >= length)
                {
                    e.State = 2;
                    e.Frame = 0;
                    return;
                }
            }
        }
    }

    // EFFECTS.CPP:2405-2452 — Eyeball: in flight the eye blinks at random (one chance in
    // eight per tick): open 0 -> closing 1 -> closed 2 -> open 0; on impact it ends on the
    // next tick (:2446-2451).
    public void Eyeball(Effect e)
    {
        if (e.Phase == 0)
        {
            Fly(e);                                                       // :2418

            for (var i = 0; i < effects.FrameCount; i++)                  // :2422-2443
            {
                // The blink length is read on every step.
                var blinkLength = seams.BlinkLength();                    // :2424

                if (e.Frame == 0)
                {
                    // Random draws happen only while the eye is open, so how many values are taken
                    // depends on blink state.
                    if (random.Next(8) == 0)                              // :2428
                    {
                        e.Frame = 1;
                    }
                }
                else if (e.Frame == 1)                                    // :2434
                {
                    e.Blink++;
                    if (e.Blink >= blinkLength)
                    {
                        // Blink is held at length − 1 when the eye closes. For example, with a
                        // length of 4, Blink runs 1, 2, 3, 4, drops to 3, then counts down 2, 1, 0
                        // and the eye opens.
                        e.Blink--;
                        e.Frame = 2;
                    }
                }
                else
                {
                    e.Blink--;
                    if (e.Blink <= 0)
                    {
                        e.Blink = 0;
                        e.Frame = 0;
                    }
                }
            }

            if (steering.MoveHit(e) != 0)                                 // :2444
            {
                e.Phase = 1;
            }
        }
        else if (e.Phase == 1)
        {
            // Impact plays no animation. The effect ends on the call after the hit.
            e.State = 2;                                                  // :2449
        }
    }

    // EFFECTS.CPP:2463-2580 — Light: charges by 128 per tick up to 512 at the holder; then
    // flies looping its flight set (21); on impact the end set (22) plays once.
    public void Light(Effect e)
    {
        switch (e.Phase)
        {
            case 0:                                                       // :2467-2481
            {
                // Phase 0 does not fly or steer, so the light stays where it was created while it
                // charges.
                for (var i = 0; i < effects.FrameCount; i++)
                {
                    e.Size = (float)((double)e.Size + LightGrowth);       // :2470
                    // A size reaching 512 moves on to flight at once. The remaining steps of this
                    // call are dropped.
                    if (!X87.BitsBelow(e.Size, LightFull))                // :2471
                    {
                        e.Phase = 1;                                      // :2473
                        e.Size = LightFull;
                        return;
                    }
                }

                return;
            }

            case 1:                                                       // :2486-2516
                Fly(e);
                LoopSet(e, seams.FrameCount(LightFlightSet));             // :2492

                if (steering.MoveHit(e) != 0)                             // :2495
                {
                    e.State = 1;
                    e.Frame = 0;
                    e.Phase = 2;
                }

                break;

            case 2:                                                       // :2525-2560
                PlayOnce(e, seams.FrameCount(LightEndSet));               // :2549
                break;
        }
    }

    // EFFECTS.CPP:2601-2647 — Nuke: flies looping its flight set (5); on impact the mushroom
    // set (6) plays with the scale rising 1 per tick until the set ends or the scale passes
    // eight, where the cloud vanishes.
    public void Nuke(Effect e)
    {
        if (e.Phase == 0)
        {
            Fly(e);                                                       // :2611
            LoopSet(e, seams.FrameCount(NukeFlightSet));                  // :2614-2629

            if (steering.MoveHit(e) != 0)                                 // :2631
            {
                // The mushroom always starts from scale 1. Adding 1 per step passes 8 at 9.0, so
                // it lasts at most eight steps.
                e.Scale = 1.0f;                                           // :2634
                e.State = 1;
                e.Frame = 0;
                e.Phase = 1;                                              // :2636
            }
        }
        else if (e.Phase == 1)
        {
            var length = seams.FrameCount(NukeEndSet);                    // :2638

            for (var i = 0; i < effects.FrameCount; i++)                  // :2640-2646
            {
                e.Frame++;                                                // :2642
                if (e.Frame >= length)
                {
                    // -1 marks the end of the set, and the check below ends the effect with Frame
                    // left at -1.
                    e.Frame = -1;                                         // :2643
                }

                e.Scale = (float)(1.0 + e.Scale);                         // :2645

                if (X87.BitsAbove(e.Scale, 8.0f) || e.Frame == -1)        // :2646
                {
                    e.State = 2;                                          // :2647 (done phase)
                    return;
                }
            }
        }
    }

    /// <summary>EFFECTS.CPP:2192-2201 GetFrames / :2614-2628 — one tick of a looping frame
    /// counter: increment, reset to frame zero when the set length is reached.</summary>
    private void LoopSet(Effect e, int length)
    {
        for (var i = 0; i < effects.FrameCount; i++)
        {
            e.Frame++;
            // A length of 0 or 1 keeps the frame at 0.
            if (e.Frame >= length)
            {
                e.Frame = 0;
            }
        }
    }

    // ParticleCloud: kinds 85-88 fly trailed by the cloud emitter; on impact the cloud fades
    // out with time and its emitter stops.
    public void ParticleCloud(Effect e)
    {
        if (e.Phase == 0)
        {
            // Extra is a one-time init flag. Only kinds 85–88 get a trail.
            if (e.Extra == 0)
            {
                if (e.Kind is >= 85 and <= 88)
                {
                    e.Aux0 = seams.Emit(CloudEmitter, e.Position);
                }

                e.Extra = 1;
            }

            // Moved before Fly, so the emitter sits at the position from before this tick's step.
            seams.UpdateEmitter(e.Aux0, EmitterMove, e.Position);
            Fly(e);

            if (steering.MoveHit(e) != 0)
            {
                e.Phase = 1;
            }
        }
        else if (e.Phase == 1 && Fade(e))
        {
            e.State = 2;
            seams.UpdateEmitter(e.Aux0, EmitterStop);
            e.Aux0 = 0;
        }
    }

    // Shrinks the size by the elapsed seconds; true once it is no longer above zero.
    private bool Fade(Effect e)
    {
        e.Size = (float)((double)e.Size - (double)effects.FrameSeconds);
        // True when Size is zero or below.
        return !X87.Below(0.0, e.Size);
    }

    // GasBall: kinds 89-92 fly trailed by the gas emitter (texture by kind); on impact a puff
    // or cloud bursts at the target's feet (or the impact point), then the ball drifts on
    // while it fades, kind 90 playing its gas set up to the last frame.
    public void GasBall(Effect e)
    {
        if (e.Phase == 0)
        {
            if (e.Extra == 0)
            {
                if (e.Kind is >= 89 and <= 92)
                {
                    var trail = GasEmitter;
                    // The texture follows the kind, from 81 for kind 89 up to 84 for kind 92.
                    trail = trail with { Texture0 = 81 + e.Kind - 89 };
                    e.Aux0 = seams.Emit(trail, e.Position);
                }

                e.Extra = 1;
            }

            seams.UpdateEmitter(e.Aux0, EmitterMove, e.Position);
            Fly(e);

            if (steering.MoveHit(e) == 0)
            {
                return;
            }

            e.Phase = 1;
            e.State = 1;

            var at = e.Position;
            // The burst uses the live target's X/Z at the ball's height. A negative or unused
            // target keeps the impact point.
            if (e.Target >= 0 && creatures[e.Target].InUse != 0)
            {
                var target = creatures[e.Target].Position;
                target.Y = e.Position.Y;
                at = target;
            }

            // Kind 90 gets no burst. Kind 92 uses the cloud with texture 1.
            EmitterStart? burst = e.Kind switch
            {
                89 => GasPuff,
                91 => GasCloud,
                92 => GasCloud with { Texture0 = 1 },
                _ => null,
            };
            if (burst is { } start)
            {
                seams.Emit(start, at);
            }

            return;
        }

        if (e.Phase != 1)
        {
            return;
        }

        // Life drops once per call. Unlike Fade, a size of exactly 0 survives one more call.
        e.Size = (float)((double)e.Size - (double)effects.FrameSeconds);
        if (X87.Above(0.0, e.Size))
        {
            seams.UpdateEmitter(e.Aux0, EmitterStop);
            e.Aux0 = 0;
            e.State = 2;
            e.Frame = 0;
        }
        else
        {
            // After impact only Step runs, not Track, so the ball no longer follows its target.
            e.Travel = (float)((effects.FrameMs * MsToSeconds) * e.Speed + e.Travel);
            EffectSteering.Step(e);
            seams.UpdateEmitter(e.Aux0, EmitterMove, e.Position);
        }

        // Runs even on the call that ends the effect. Frames then hold at length − 1 instead of
        // wrapping.
        if (e.Kind == 90)
        {
            var length = seams.FrameCount(GasSet);
            for (var i = 0; i < effects.FrameCount; i++)
            {
                e.Frame++;
                if (e.Frame >= length)
                {
                    e.Frame = length - 1;
                    return;
                }
            }
        }
    }

    // One tick of a one-shot frame counter: the effect ends once the set length is reached.
    private void PlayOnce(Effect e, int length)
    {
        // A length of 0 or 1 ends the effect on its first step.
        for (var i = 0; i < effects.FrameCount; i++)
        {
            e.Frame++;
            if (e.Frame >= length)
            {
                e.State = 2;
                e.Frame = 0;
                return;
            }
        }
    }

    /// <summary>
    /// EFFECTS.CPP:2652-2740 — Cylinder, the lightning stick: grows to full scale in flight
    /// while its model loops; on impact it shrinks, and once below full scale the burst for
    /// its kind fires at the impact point and the effect ends.
    /// </summary>
    public void Cylinder(Effect e)
    {
        // Cylinder effects must carry a model. The null-forgiving operator means a missing model
        // throws on first use.
        var cylinder = e.Model!;                                          // the cylinder model

        if (e.Phase == 0)
        {
            for (var i = 0; i < effects.FrameCount; i++)                  // :2669-2675
            {
                var scale = e.Scale;
                // Checked before adding, so a scale just under 0.6, such as 0.55, ends above it at
                // 0.65.
                if (!X87.AboveOrEqual(scale, CylinderFull))               // :2671
                {
                    e.Scale = (float)(scale + 0.1);
                }
            }

            Fly(e);                                                       // :2678

            cylinder.Position = e.Position;                               // :2682

            if (steering.MoveHit(e) != 0)                                 // :2684
            {
                cylinder.Position = e.Position;                           // :2687
                e.State = 1;
                // Impact jumps straight to phase 2. Phase 1 and any other value do nothing.
                e.Phase = 2;
            }

            // :2690-2699 — the cylinder's looping cycle.
            var (start, end) = seams.ModelFrames(EffectModelKind.Cylinder, false);
            for (var i = 0; i < effects.FrameCount; i++)
            {
                cylinder.Frame++;
                // Here `<=` resets on reaching end, so unlike LoopModel the end frame itself never
                // shows.
                if (end <= cylinder.Frame)
                {
                    cylinder.Frame = start;
                }
            }

            return;
        }

        if (e.Phase == 2)                                                 // :2701
        {
            // :2703 — plain store.
            cylinder.Position = new Vec3(
                X87.LoadStore(e.Position.X), e.Position.Y, e.Position.Z);

            for (var i = 0; i < effects.FrameCount; i++)                  // :2706-2721
            {
                // From about 0.6, one step drops below full scale. The shrink usually ends on its
                // first step unless the scale had passed 0.7.
                var scale = e.Scale + -0.1;                               // :2710
                e.Scale = (float)scale;
                if (!X87.AboveOrEqual(scale, CylinderFull))               // :2712
                {
                    // Kinds without an entry in the map below end with no burst.
                    e.State = 2;

                    // :2719-2720 — the beam's end burst for its kind.
                    int? end = e.Kind switch
                    {
                        15 => 2,
                        52 => 21,
                        53 => 15,
                        54 => 16,
                        55 => 20,
                        56 => 18,
                        57 => 19,
                        58 => 14,
                        59 => 17,
                        _ => null,
                    };
                    if (end is { } burst)
                    {
                        seams.Burst(burst, e.Position);                   // :2719-2720
                    }

                    return;
                }
            }

            return;
        }
    }

    // EFFECTS.CPP:2745-2766 / :2772-2835 — Vomit: kind 21 loops the 20-frame set instead of
    // the 40-frame one and, on impact, starts a spew effect at the impact point.
    public void Vomit(Effect e)
    {
        var small = e.Kind == 21;
        // Kind 21 loops set 20, and every other kind loops set 40.
        var length = seams.FrameCount(small ? 20 : 40);                   // :2751-2757

        if (e.Phase == 0)
        {
            Fly(e);                                                       // :2776

            LoopSet(e, length);                                           // :2788

            if (steering.MoveHit(e) != 0)                                 // :2791
            {
                e.Phase = 1;

                // :2826-2831
                if (small)
                {
                    // Both ends are the impact point, and -1 marks no source, target or origin.
                    seams.StartEffect(
                        Spew,                                             // :2829
                        e.Position, e.Position,
                        owner: -1, target: -1, spell: -1,
                        flags: 0);                                        // :2830
                }
            }
        }
        else if (e.Phase == 1)                                            // :2838
        {
            // Impact plays nothing. The effect ends on the next call.
            e.State = 2;                                                  // :2839
        }
    }
}
