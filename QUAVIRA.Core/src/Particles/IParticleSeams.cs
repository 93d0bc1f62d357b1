namespace QUAVIRA.Core.Particles;

/// <summary>
/// The segment collision tests and the frame count a particle needs from its host.
/// </summary>
public interface IParticleSeams
{
    /// <summary>The segment's first solid hit, with its surface normal.</summary>
    int LevelHit(Vec3 from, ref Vec3 to, out Vec3 normal);

    /// <summary>The segment's first liquid surface.</summary>
    int WaterHit(Vec3 from, ref Vec3 to, out Vec3 normal);

    /// <summary>The frame count of a graphic item.</summary>
    int FrameCount(int item);
}
