using QUAVIRA.Content.Scenes;
using QUAVIRA.Core;
using QUAVIRA.HostApi;

namespace QUAVIRA.Runner.Prototype;

/// <summary>The prototype's hard-wired world: eight free-roaming objects on a flat ground.</summary>
public sealed class StandInWorld
{
    public StandInWorld(uint seed) => _random = new GameRandom(seed);

    private StandInWorld(StandInWorld from)
    {
        // The copy's stream restarts from the seed rather than where the source's stream stands,
        // so the two worlds draw different steps afterwards.
        _random = new GameRandom(from._random.Seed);
        from._x.CopyTo(_x, 0);
        from._z.CopyTo(_z, 0);
        Steps = from.Steps;
        ClockMs = from.ClockMs;
    }

    public const int ObjectCount = 8;

    private readonly GameRandom _random;
    private readonly int[] _x = new int[ObjectCount];
    private readonly int[] _z = new int[ObjectCount];

    /// <summary>Steps taken so far. Unit: count. Range: unbounded.</summary>
    public uint Steps { get; private set; }

    /// <summary>Game clock in milliseconds. Range: unbounded.</summary>
    public uint ClockMs { get; set; }

    /// <summary>Moves every object one small random step, scaled by <paramref name="frameMs"/> against 45 ms.</summary>
    public void Step(uint frameMs)
    {
        for (int i = 0; i < ObjectCount; i++)
        {
            // The offset is scaled before dividing, and the division truncates toward zero: an
            // offset of 10 at 90 ms moves 20, while an offset of 1 at 30 ms moves 0.
            _x[i] += (_random.Next(41) - 20) * (int)frameMs / 45;
            _z[i] += (_random.Next(41) - 20) * (int)frameMs / 45;
        }
        // This counts calls, whatever frameMs was.
        Steps++;
    }

    /// <summary>A snapshot to roll back to; the copy's random stream starts again from the seed.</summary>
    public StandInWorld Copy() => new StandInWorld(this);

    /// <summary>
    /// The field order here fixes the hash, so reordering changes every value. The random stream's
    /// position is not hashed, only its seed.
    /// </summary>
    public void AddTo(ref Fnv1a64 hash)
    {
        hash.Add(_random.Seed);
        hash.Add(Steps);
        hash.Add(ClockMs);
        for (int n = 0; n < ObjectCount; n++)
        {
            hash.Add(_x[n]);
            hash.Add(_z[n]);
        }
    }

    /// <summary>The world's objects, on the ground; nothing else in the view.</summary>
    public void WriteScene(Span<SceneObject> objects)
    {
        var identity = new SceneMatrix(1, 0, 0,
                                       0, 1, 0,
                                       0, 0, 1);
        // The objects span needs at least ObjectCount entries. Ids run from 1 to ObjectCount.
        for (int n = 0; n < ObjectCount; n++)
        {
            objects[n] = new SceneObject(new SceneObjectId(n + 1), SceneObjectKind.Prop, 0,
                                         new SceneVec3(_x[n], 0, _z[n]), identity,
                                         0,
                                         0,
                                         true,
                                         0,
                                         0,
                                         SceneObjectId.None,
                                         0);
        }
    }
}
