/*
 * Holds one emitter's settings and running state: heading, spread and scatter, speed and size with
 * their spreads, life, gravity, spawn interval, a child type, three stage times with textures,
 * plus its position, live count, accumulator and the head index of its particle list, -1 when
 * empty.
 */
using QUAVIRA.Core.Collision;

namespace QUAVIRA.Core.Particles;

public sealed class Emitter
{
    public float[] StageTimes { get; } = new float[3];

    public int[] Textures { get; } = new int[3];

    public int Type { get; set; }
    public EmitterFlags Flags { get; set; }

    public int MaxParticles { get; set; }

    public Vec3 Direction { get; set; }

    public int Spread { get; set; }

    public int Scatter { get; set; }

    public float Life { get; set; }

    public float Gravity { get; set; }

    public float Interval { get; set; }

    public int Speed { get; set; }

    public int SpeedSpread { get; set; }

    public int Size { get; set; }

    public int SizeSpread { get; set; }

    public int Child { get; set; }

    public int TextureCount { get; set; }

    public int Id { get; set; }

    public int Count { get; set; }

    public float Accumulator { get; set; }

    public Vec3 Position { get; set; }

    public int First { get; set; } = -1;
}
