using QUAVIRA.Core.Collision;
using QUAVIRA.Core.Physics;
using QUAVIRA.Core.World;

namespace QUAVIRA.Core.SpellAnimation;

/// <summary>
/// Frame loop for the effect table. <see cref="Run"/> is the per-frame entry
/// of the effect plane: it advances the frame counter, then walks the table —
/// animating each live effect, landing the ones that have reached the end of
/// their flight, lighting the lit ones, and freeing those that are spent.
/// </summary>
/// <remarks>
/// <para>
/// Animating goes through <see cref="IEffectAnimator"/>; lighting, landing
/// spells and freeing bodies and models go through <see cref="IEffectSeams"/>.
/// </para>
/// </remarks>
public sealed class EffectFrame
{
    private readonly EffectTable _effects;
    private readonly IEffectAnimator _animator;
    private readonly IEffectSeams _seams;

    /// <summary>Frame period the table advances by, in milliseconds.</summary>
    private const int TickMs = 100;

    /// <summary>The circle of fire's piece kind — it keeps its spell between hits.</summary>
    private const int FireWallPieceKind = 41;

    public EffectFrame(EffectTable effects, IEffectAnimator animator, IEffectSeams seams)
    {
        _effects = effects;
        _animator = animator;
        _seams = seams;
    }

    /// <summary>Advance the effect plane one frame.</summary>
    /// <param name="authority">True when this client lands the effects'
    /// spells itself.
    /// </param>
    public void Run(bool authority)
    {
        // The flag is stored on the table every frame, before any effect is stepped, and is also
        // passed to each step.
        _effects.Authority = authority;

        // 100 ms ticks through the frame delta; the whole ticks are the
        // frame count. The leftover clock is handed through the table
        // around each step, so the walk reads it back instead of caching it.
        int ms = _effects.FrameMs + _effects.AnimateClock;
        int ticks = 0;
        // Strictly greater: a full 100 ms stays on the clock and makes no tick. For example, 250 +
        // 30 = 280 gives 2 ticks with 80 left, while 200 gives 1 tick with 100 left.
        while (ms > TickMs)
        {
            ms -= TickMs;
            ticks++;
        }
        _effects.FrameCount = ticks;

        // All 32 slots are visited, empty ones too. The clock written before a slot and read back
        // after it carries any change a step makes on to the next slot.
        for (int i = 0; i < 32; i++)
        {
            _effects.AnimateClock = ms;
            var effect = _effects[i];
            if (effect != null)
                Step(i, effect, authority);
            ms = _effects.AnimateClock;
        }
    }

    private void Step(int slot, Effect effect, bool authority)
    {
        // Animate, then land if the effect is over, else light.
        _animator.Animate(effect);
        // State 1 lands the spell and keeps the effect lit. A state above 1 lands it and frees the
        // effect in the same frame.
        if (effect.State > 0)
        {
            // Land: hit the target (or the spot) and free. The circle of
            // fire keeps its spell between hits; every other effect gives
            // it up here, so a spell cannot land twice.
            if (effect.Spell != -1)
            {
                if (authority)
                    _seams.LandSpell(effect.Spell, effect.Owner, effect.Target, effect.Tip);
                if (effect.Kind != FireWallPieceKind)
                    effect.Spell = -1;
            }
            if (effect.State > 1)
            {
                // Body and model are given back before the slot is emptied. Once the slot is null,
                // FreeSlot can hand it out again.
                Destroy(effect);
                _effects[slot] = null;
                return;
            }
        }
        if (IsUnlit(effect.Kind))
            return; // effect does not glow

        _seams.Light(effect, effect.Position);

        // Beams glow at both ends.
        if (IsBeam(effect.Kind))
            _seams.Light(effect, effect.Tip);
    }

    /// <summary>True for the effects that glow at no end.
    /// </summary>
    private static bool IsUnlit(int kind) => kind is 29 or 30 or 31 or 34 or 35 or 42 or 43 or 47;

    /// <summary>True for the beam kinds that glow at both ends.
    /// </summary>
    private static bool IsBeam(int kind) => kind is 2 or 9 or 22 or 24 or 25;

    /// <summary>The first free slot of the effect table, or -1 when all 32 are
    /// busy — the caller abandons the effect on -1.
    /// </summary>
    public int FreeSlot()
    {
        // The lowest index wins, so new effects fill the table from the front.
        for (int i = 0; i < 32; i++)
            if (_effects[i] == null)
                return i;
        return -1;
    }

    /// <summary>Free an effect that ends on its own, outside the frame
    /// loop.
    /// </summary>
    public void End(int slot)
    {
        var effect = _effects[slot];
        if (effect != null)
        {
            Destroy(effect);
            _effects[slot] = null;
        }
    }

    /// <summary>Free every effect on the table and leave the table empty.
    /// </summary>
    public void Clear()
    {
        // End does nothing on an empty slot, so a partly filled table clears with no extra checks.
        for (int i = 0; i < 32; i++)
            End(i);
    }

    /// <summary>Give back the owned body and model.
    /// </summary>
    private void Destroy(Effect effect)
    {
        // Either part may be missing; only the ones present are freed.
        var body = effect.Body;
        if (body != null)
            _seams.FreeBody(body);
        var mesh = effect.Model;
        if (mesh != null)
            _seams.FreeModel(mesh);
    }
}
