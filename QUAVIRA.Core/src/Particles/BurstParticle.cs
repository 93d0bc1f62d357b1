/*
 * One pooled particle with position, velocity, remaining life, animation frame and size, linked to
 * its neighbours by pool indices where -1 ends the chain.
 */
using QUAVIRA.Core.Collision;

namespace QUAVIRA.Core.Particles;

public sealed class BurstParticle
{
    public byte Mark { get; set; }

    public Vec3 Position { get; set; }

    public Vec3 Velocity { get; set; }

    public int LifeMs
    {
        get;
        set;
    }

    public int Frame { get; set; }
    public float Size { get; set; }

    public int Next { get; set; } = -1;

    public int Previous { get; set; } = -1;
}
