using QUAVIRA.Core.Collision;
using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.Particles;

namespace QUAVIRA.Core.SpellAnimation;

/// <summary>
/// The effects played one picture at a time, each tick for as many
/// pictures as the frame rate asks: the explosions, the hit effects,
/// dispel, blind, freeze, butterflies, the breaking props, the magic
/// shield and the twisted master's glow.
/// </summary>
public sealed class FramedEffects
{
    private EffectTable effects;
    private CreatureTable creatures;
    private IEffectSeams seams;

    private const int FlameSet = 34;
    private const int BlastSet = 51;
    private const int RockSet = 52;
    private const int IceSet = 53;
    private const int BloodBathSet = 54;
    private const int BloodBathOtherSet = 55;
    private const int DispelGlowSet = 14;
    private const int DispelFadeSet = 30;
    private const int BlindSet = 55;
    private const int ShieldSet = 41;
    private const float ShieldTime = 60f;
    private const float TwistedTime = 300f;
    private const float TimeDecrement = 0.0625f;
    private const int BlastKindCrate = 80;
    private const float Third = 0.33333334f;
    private const float FullGlow = 240f;
    private const float TwistedTop = 180f;
    private const float PulseSpeed = 150f;
    private const float TwistedBottom = 60f;

    public FramedEffects(
        EffectTable effects,
        CreatureTable creatures,
        IEffectSeams seams)
    {
        this.effects = effects;
        this.creatures = creatures;
        this.seams = seams;
    }

    /// <summary>
    /// Flame: set 34, one full pass, then ended.
    /// </summary>
    public void FlameExplosion(Effect e)
    {
        PlayOnce(e, seams.FrameCount(FlameSet));
    }

    /// <summary>
    /// Blast — set 51, through to the last picture.
    /// </summary>
    public void FireballExplosion(Effect e)
    {
        PlayThrough(e, seams.FrameCount(BlastSet));
    }

    /// <summary>
    /// The blast's set, through to the last picture.
    /// </summary>
    public void StarExplosion(Effect e)
    {
        PlayThrough(e, seams.FrameCount(BlastSet));
    }

    public void EarthExplosion(Effect e)
    {
        PlayThrough(e, seams.FrameCount(FlameSet));
    }

    public void RockStormExplosion(Effect e)
    {
        PlayThrough(e, seams.FrameCount(RockSet));
    }

    public void IceStormExplosion(Effect e)
    {
        PlayThrough(e, seams.FrameCount(IceSet));
    }

    public void BloodBathExplosion(Effect e)
    {
        // Kind 76 uses set 54, and every other kind uses set 55.
        PlayThrough(
            e,
            seams.FrameCount(e.Kind == 76 ? BloodBathSet : BlindSet));
    }

    /// <summary>
    /// Blood: the hit effects' sets, one pass each.
    /// </summary>
    public void Blood(Effect e)
    {
        // A kind not listed plays nothing and is never ended here.
        int? frames = e.Kind switch
        {
            29 => 7,
            30 => 8,
            31 => 8,
            34 => 9,
            35 => 10,
            42 => 11,
            _ => null,
        };

        if (frames is int count)
        {
            PlayOnce(e, seams.FrameCount(count));
        }
    }

    /// <summary>
    /// Steps effects.FrameCount pictures this tick. On reaching length it ends with Frame 0 and
    /// skips the remaining steps.
    /// </summary>
    private void PlayOnce(Effect e, int length)
    {
        for (int i = 0; i < effects.FrameCount; i++)
        {
            e.Frame += 1;
            if (e.Frame >= length)
            {
                e.State = 2;
                e.Frame = 0;
                return;
            }
        }
    }

    /// <summary>
    /// Unlike PlayOnce, it does not stop at the end. The tick's remaining steps continue from
    /// picture 0 after State is set.
    /// </summary>
    private void PlayThrough(Effect e, int length)
    {
        for (int i = 0; i < effects.FrameCount; i++)
        {
            e.Frame += 1;
            if (e.Frame >= length)
            {
                e.State = 2;
                e.Frame = 0;
            }
        }
    }

    /// <summary>
    /// The frames wrap without ending.
    /// </summary>
    private void Loop(Effect e, int length)
    {
        for (int i = 0; i < effects.FrameCount; i++)
        {
            e.Frame += 1;
            if (e.Frame >= length)
            {
                e.Frame = 0;
            }
        }
    }

    /// <summary>
    /// Dispel: set 14 four times, then set 30 once, then ended.
    /// </summary>
    public void Dispel(Effect e)
    {
        if (e.Phase == 0)
        {
            // Extra counts full passes of set 14 and must start at 0. After the fourth pass (Extra
            // 4) the effect moves to Phase 1 with State 1, not ended.
            int count = seams.FrameCount(DispelGlowSet);

            for (int i = 0; i < effects.FrameCount; i++)
            {
                e.Frame += 1;
                if (e.Frame >= count)
                {
                    e.Frame = 0;
                    e.Extra += 1;
                }
            }

            if (e.Extra > 3)
            {
                e.State = 1;
                e.Phase = 1;
            }
        }
        else if (e.Phase == 1)
        {
            PlayOnce(e, seams.FrameCount(DispelFadeSet));
        }
    }

    /// <summary>
    /// Blind: the first tick lands the spell and starts its emitter; then
    /// set 55 plays through to its last picture.
    /// </summary>
    public void Blind(Effect e, bool authority)
    {
        int count = seams.FrameCount(BlindSet);

        if (e.Phase == 0)
        {
            LandHere(e, authority);
            // The emitter's id is not kept, so nothing here stops it.
            seams.Emit(BlindEmitter, e.Position, default(Vec3));
            e.Phase = 1;
        }
        else if (e.Phase == 1)
        {
            PlayThrough(e, count);
        }
    }

    /// <summary>
    /// Freeze: waits for its creature, then starts the emitter at the
    /// creature's place, lands the spell there, and is ended.
    /// </summary>
    public void Freeze(Effect e, bool authority)
    {
        // Without its creature the freeze waits and is not ended.
        if (e.Target < 0 || creatures[e.Target].InUse == 0)
        {
            return;
        }

        if (e.Phase == 0)
        {
            Vec3 chest = creatures[e.Target].Position;
            e.Position = new Vec3(
                X87.LoadStore(chest.X),
                X87.LoadStore(chest.Y),
                X87.LoadStore(chest.Z));

            e.Aux0 = seams.Emit(FreezeEmitter, e.Position, default(Vec3));
            e.Phase = 1;
            LandHere(e, authority);
        }

        // Ends on the first tick its creature is present. Without authority the spell is not
        // landed, but the effect still ends.
        e.State = 2;
    }

    private void LandHere(Effect e, bool authority)
    {
        // Only the authority lands the spell. Clearing Spell makes it land only once.
        if (authority && e.Spell != -1)
        {
            seams.LandSpell(e.Spell, e.Owner, e.Target, e.Position);
            e.Spell = -1;
        }
    }

    /// <summary>
    /// Butterflies: nothing to play; the effect ends at once.
    /// </summary>
    public static void Butterflies(Effect e)
    {
        e.Frame = 0;
        e.State = 2;
    }

    /// <summary>
    /// A breaking crate or barrel: the prop's model plays through to its
    /// last frame, then the effect ends.
    /// </summary>
    public void ExplodingModel(Effect e)
    {
        // Kind 80 is the crate, and any other kind plays the barrel. Item2 is the last frame.
        int frames = seams.ModelFrames(
            e.Kind == BlastKindCrate ? EffectModelKind.Crate : EffectModelKind.Barrel,
            false).Item2;

        for (int i = 0; i < effects.FrameCount; i++)
        {
            e.Body!.Frame += 1;
            // Passing the end holds Frame at the last frame.
            if (e.Body.Frame > frames)
            {
                e.Body.Frame = frames;
                e.State = 2;
                return;
            }
        }
    }

    /// <summary>
    /// Magic shield: set 41 looped; its glow grows over the first three
    /// seconds of its time, then stays full. Ended when its time is up.
    /// </summary>
    public void MagicShield(Effect e)
    {
        Loop(e, seams.FrameCount(ShieldSet));

        // fade = (60 − Length)/3. For example, Length 58.5 gives 0.5, so Size is 120; after three
        // seconds it is 240.
        float fade = (float)((ShieldTime - (double)e.Length) * Third);
        e.Size = !X87.BitsAbove(fade, 1f) ? (float)(fade * 240.0) : FullGlow;
        CountDown(e);
    }

    /// <summary>
    /// Twisted master: ended when its creature is gone or dying; otherwise
    /// it fades in over the first three seconds of its time, then pulses
    /// between 60 and 180. Ended when its time is up.
    /// </summary>
    public void TwistedMaster(Effect e)
    {
        if (e.Owner == -1 || creatures[e.Owner].InUse == 0
            || creatures[e.Owner].DeathState >= 3)
        {
            e.State = 2;
            return;
        }

        // level = (300 − Length)/3. While it is below 1 the glow is level × 180, and Scale is set
        // to −1 so the pulse starts downward.
        float level = (float)((TwistedTime - (double)e.Length) * Third);

        if (!X87.BitsAbove(level, 1f) && level != 1.0f)
        {
            e.Size = (float)(level * 180.0);
            e.Scale = -1f;
        }
        else
        {
            // The pulse step, reflected off the top and the bottom.
            float stepped = (float)(effects.FrameSeconds * 150.0 * e.Scale);
            float beyond;

            // Scale holds the pulse direction, ±1. Each bound flips it, and the step is recomputed
            // until the result lies within 60 to 180.
            while (true)
            {
                beyond = (float)(stepped + e.Size);
                if (X87.BitsAbove(beyond, TwistedTop))
                {
                    e.Size = TwistedTop;
                    stepped = (float)(180.0 - ((double)stepped + e.Size));
                    e.Scale = -1f;
                    continue;
                }

                if (X87.BitsBelow(beyond, TwistedBottom))
                {
                    e.Size = TwistedBottom;
                    stepped = (float)(60.0 - ((double)stepped + e.Size));
                    e.Scale = 1f;
                    continue;
                }

                break;
            }

            e.Size = beyond;
        }

        CountDown(e);
    }

    private static void CountDown(Effect e)
    {
        // Takes a fixed 1/16 per tick, not the frame time. The effect ends once Length is zero or
        // below.
        e.Length -= TimeDecrement;
        if (!X87.Below(0d, e.Length))
        {
            e.State = 2;
        }
    }

    /// <summary>
    /// The blind emitter: set 10.
    /// </summary>
    private static readonly EmitterStart BlindEmitter = new EmitterStart(
        10, -1, -1, -1, (EmitterFlags)0, 1f);

    /// <summary>
    /// The freeze emitter: set 15, path set 1.
    /// </summary>
    private static readonly EmitterStart FreezeEmitter = new EmitterStart(
        15, 1, -1, -1, (EmitterFlags)0, 1f);
}
