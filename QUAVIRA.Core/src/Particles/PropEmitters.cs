using QUAVIRA.Core.Collision;

namespace QUAVIRA.Core.Particles;

/// <summary>
/// One placed prop effect: an emitter and its pool.
/// </summary>
/// <param name="Emitter">The emitter.</param>
/// <param name="Pool">The pool it pours into.</param>
public sealed record PropEffect(Emitter Emitter, ParticlePool Pool);

/// <summary>
/// The two hundred and fifty-six placed prop-effect slots, each an
/// emitter and its pool together.
/// </summary>
public sealed class PropEmitters
{
    /// <summary>
    /// The slot count.
    /// </summary>
    public const int Slots = 256;

    /// <summary>
    /// Valid types are 0 through 30.
    /// </summary>
    private const int EmitterTypes = 31;

    /// <summary>
    /// The slots: empty when null.
    /// </summary>
    public PropEffect?[] Effects { get; } = new PropEffect?[Slots];

    /// <summary>
    /// Creates a placed effect.
    /// </summary>
    /// <param name="type">The emitter type number.</param>
    /// <param name="at">The position.</param>
    /// <param name="direction">The steering direction.</param>
    /// <param name="texture0">The first texture.</param>
    /// <param name="texture1">The second texture.</param>
    /// <param name="texture2">The third texture.</param>
    /// <param name="on">True for a lit effect.</param>
    /// <returns>The slot, or -1 for an unknown type or when every slot is taken.</returns>
    public int Create(int type, Vec3 at, Vec3 direction, int texture0, int texture1, int texture2, bool on)
    {
        // An unknown type is refused before any slot is searched.
        if (type is < 0 or >= EmitterTypes)
        {
            return -1;
        }
        // The first empty slot, marked by null, is taken.
        int slot = Array.IndexOf(Effects, null);
        if (slot == -1)
        {
            return -1;
        }

        EmitterType template = EmitterType.All[type];
        Emitter e = new()
        {
            Type = template.Number,
            Flags = template.Flags,
            MaxParticles = template.MaxParticles,
            Spread = template.Spread,
            Scatter = template.Scatter,
            Gravity = template.Gravity,
            Interval = template.Interval,
            Speed = template.Speed,
            SpeedSpread = template.SpeedSpread,
            Size = template.Size,
            SizeSpread = template.SizeSpread,
            Child = template.Child,
            Position = at
        };
        // Only steered emitters take the caller's direction. Either way the direction is
        // normalized.
        e.Direction = VectorMath.Normalized(
            (e.Flags & EmitterFlags.Steered) != 0 ? direction : template.Direction);
        template.StageTimes.CopyTo(e.StageTimes, 0);
        e.TextureCount = EmitterSystem.TakeTextures(e, template, [texture0, texture1, texture2]);

        // These flags are added to the template flags, not put in their place.
        e.Flags |= EmitterFlags.Used | EmitterFlags.Lasting;
        // Life 1 lights the effect and 0 darkens it. Activate writes the same field.
        e.Life = on ? 1 : 0;

        // Each effect owns a pool sized to its template's particle limit.
        Effects[slot] = new PropEffect(e, new ParticlePool(e.MaxParticles));
        return slot;
    }

    /// <summary>
    /// Lights or darkens an effect.
    /// </summary>
    /// <param name="slot">The slot.</param>
    /// <param name="on">True to light it.</param>
    public void Activate(int slot, bool on)
    {
        // Out-of-range or empty slots are ignored.
        if (slot >= 0 && slot < Slots)
        {
            PropEffect? effect = Effects[slot];
            if (effect is not null)
            {
                effect.Emitter.Life = on ? 1 : 0;
            }
        }
    }

    /// <summary>
    /// Destroys an effect.
    /// </summary>
    /// <param name="slot">The slot.</param>
    public void Destroy(int slot)
    {
        // Out-of-range slots are ignored, and an empty slot stays empty.
        if (slot >= 0 && slot < Slots)
        {
            Effects[slot] = null;
        }
    }

    /// <summary>
    /// Destroys them all.
    /// </summary>
    public void DestroyAll()
    {
        Array.Clear(Effects);
    }

    /// <summary>
    /// Advances the live effects.
    /// </summary>
    /// <param name="emitters">The emitter system.</param>
    /// <param name="seconds">The frame's seconds.</param>
    public void Animate(EmitterSystem emitters, float seconds)
    {
        foreach (PropEffect? effect in Effects)
        {
            if (effect is not null)
            {
                // Dark effects are still handled every frame, because Life is not checked here.
                emitters.Handle(effect.Emitter, emitters.Frames, effect.Pool, seconds);
            }
        }
    }
}
