using QUAVIRA.Core.Physics;

namespace QUAVIRA.Core.World;

/// <summary>
/// The monsters' texture animation chains: each tick steps the registered monsters'
/// texture phases through their frames.
/// </summary>
public sealed class MonsterTextures
{
    /// <summary>Size of the entry table.</summary>
    private const int Capacity = 128;

    /// <summary>Milliseconds between frame advances.</summary>
    private const int FrameMs = 62;

    private readonly (int Slot, WorldObject Body, IReadOnlyList<int> Frames)[] _entries = new (int, WorldObject, IReadOnlyList<int>)[Capacity];
    private int _timer;

    public int Count { get; private set; }

    public (int Slot, WorldObject Body) Entry(int index) => (_entries[index].Slot, _entries[index].Body);

    /// <summary>
    /// Draws one random starting phase per texture chain of the body and tracks it; a body
    /// without frames is not registered.
    /// </summary>
    public void Register(int slot, WorldObject body, IReadOnlyList<int> frames, GameRandom random)
    {
        // Only null skips registration; an empty list still registers with no phases.
        if (frames is null) return;
        body.TexturePhases = new short[frames.Count];
        for (var index = 0; index < frames.Count; index++) body.TexturePhases[index] = (short)random.Next(frames[index]);
        _entries[Count] = (slot, body, frames);
        // Count stops at 127, so once it gets there each further registration rewrites index 127.
        Count = Math.Min(Count + 1, Capacity - 1);
    }

    /// <summary>
    /// Runs down the 62 ms timer; when it expires, every tracked chain advances one frame,
    /// wrapping at its frame count.
    /// </summary>
    public void Tick(int elapsedMs)
    {
        // The overshoot is not carried over: with 10 ms left and 30 elapsed, the timer resets to
        // 62 and advances one frame. It starts at 0, so the first tick advances.
        if (_timer > elapsedMs) { _timer -= elapsedMs; return; }
        _timer = FrameMs;
        for (var monster = 0; monster < Count; monster++)
        {
            var (_, body, frames) = _entries[monster];
            for (var chain = 0; chain < frames.Count; chain++)
            {
                var frame = (short)(body.TexturePhases[chain] + 1);
                // With 4 frames, phase 3 steps to 0.
                body.TexturePhases[chain] = frame >= frames[chain] ? (short)0 : frame;
            }
        }
    }

    public void Remove(WorldObject body)
    {
        // Removes every entry for this body; walking downward leaves the indexes still to visit
        // unshifted.
        for (var index = Count - 1; index >= 0; index--)
        {
            if (!ReferenceEquals(_entries[index].Body, body)) continue;
            Count--;
            Array.Copy(_entries, index + 1, _entries, index, Count - index);
            _entries[Count] = default;
        }
    }
}
