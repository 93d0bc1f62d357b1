/*
 * Per-slot state of one particle burst: the moving source point, its heading and speed, spawn
 * bookkeeping, timing, and the owner, target and spell reported when it lands.
 */
using QUAVIRA.Core.Collision;

namespace QUAVIRA.Core.Particles;

public sealed class Burst
{
    public bool Used { get; set; }
    public BurstFlags Flags { get; set; }

    public int MaxParticles
    {
        get;
        set;
    }

    public int Count { get; set; }

    public Vec3 Position { get; set; }

    public Vec3 Direction { get; set; }

    public Vec3 Goal { get; set; }

    public float Remainder { get; set; }

    public float Speed { get; set; }

    public int Type { get; set; }

    public bool Done { get; set; }

    public byte Mark { get; set; }

    public int DurationMs { get; set; }

    /// <summary>
    /// Head index of this burst's particle list in the shared pool; -1 means it holds no particles.
    /// </summary>
    public int First { get; set; } = -1;

    public int Owner { get; set; }

    public int Target { get; set; }

    public int Spell { get; set; }
}
