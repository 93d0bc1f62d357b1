namespace QUAVIRA.Core.Particles;

/// <summary>
/// The feedback the burst writer needs from its host.
/// </summary>
public interface IBurstSeams
{
    /// <summary>The segment's first solid hit.</summary>
    int LevelHit(Vec3 from, ref Vec3 to);

    /// <summary>The first model hit, owner and target excluded.</summary>
    int ModelHit(Vec3 from, ref Vec3 to, int owner, int target);

    /// <summary>Land a spell at a point.</summary>
    void LandSpell(int spell, int owner, int target, Vec3 at);

    /// <summary>The frame count of a graphic item.</summary>
    int FrameCount(int item);
}
