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
