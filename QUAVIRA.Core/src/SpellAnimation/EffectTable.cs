using System;
using System.Linq;

namespace QUAVIRA.Core.SpellAnimation;

/// <summary>
/// The effect slots and the per-tick state the spell animation reads and writes.
/// </summary>
public sealed class EffectTable
{
    /// <summary>
    /// Each per-slot array below holds one object per slot, created up front. The indexer throws
    /// outside 0 to 31.
    /// </summary>
    public const int Slots = 32;

    // The storm kinds the walk's sprites tell apart, by the frame sets the storm code gives them:
    // the breaths 24, 25 and 67, the clouds 68, 69 and 96, the bomb 4, the ring 71 and the balls
    // 0, 8, 73, 74 and 77.
    public const int FireCloud = 24, FireStorm = 25, FlameBall = 67;
    public const int StoneCloud = 68, StoneStorm = 69, SporeCloud = 96;
    public const int FireBomb = 4, ScourgeRing = 71;
    public const int Fireball = 0, EnergyBall = 8, OrbitBlast = 73, Fireburst = 74, FireNova = 77;

    public FireWallGroup[] FireWalls { get; } = Enumerable.Range(0, Slots).Select(_ => new FireWallGroup()).ToArray();

    public PlasmaBitmap[] Plasmas { get; } = Enumerable.Range(0, Slots).Select(_ => new PlasmaBitmap()).ToArray();

    public BubbleSet[] Bubbles { get; } = Enumerable.Range(0, Slots).Select(_ => new BubbleSet()).ToArray();

    public StormRecord[] Storms { get; } = Enumerable.Range(0, Slots).Select(_ => new StormRecord()).ToArray();

    /// <summary>
    /// Entries stay null until assigned through the indexer.
    /// </summary>
    private readonly Effect[] _slots = new Effect[Slots];

    public Effect this[int slot]
    {
        get => _slots[slot];
        set => _slots[slot] = value;
    }

    public float Gravity { get; set; } = 300f;

    public bool Authority { get; set; } = true;

    public int AnimateClock { get; set; }

    public int FrameCount { get; set; }

    /// <summary>
    /// The movement test reads this as milliseconds per frame.
    /// </summary>
    public int FrameMs { get; set; }

    public int StormCount { get; set; }

    public float FrameSeconds { get; set; }
}
