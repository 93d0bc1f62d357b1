/*
 * Declares trail storage. A ParticleTrail owns a fixed array of TrailSet objects, and each
 * TrailSet holds a fixed point buffer plus a head position and an age byte. The rest of the trail
 * record holds motion, timing, plane and ownership fields.
 */
using QUAVIRA.Core.Collision;

namespace QUAVIRA.Core.Particles;

/// <summary>One trail point set.</summary>
public sealed class TrailSet
{
    public const int MostPoints = 512;

    public Vec3[] Points { get; } = new Vec3[MostPoints];
    public Vec3 Head;
    public byte Age;
}

/// <summary>
/// Trail record.
/// </summary>
public sealed class ParticleTrail
{
    /// <summary>
    /// With 512 points per set, each ParticleTrail allocates 32 × 512 = 16384 Vec3 values at
    /// construction.
    /// </summary>
    public const int MostSets = 32;

    public bool InUse;
    public TrailSet[] Sets { get; } = NewSets();
    public int Newest;
    public int Look;
    public byte Hit;
    public Vec3 Direction;
    public int SetCount;
    public int PointCount;
    public float StepRate;
    public float Clock;
    public float StepCarry;
    public int Spread;
    public float StepLength;
    public int Rise;
    public Vec3 Velocity;
    public Vec3 Head;
    public Vec3 Back;
    public Vec3 PlaneNormal;
    public float PlaneDistance;
    public int Owner;
    public int Victim;
    public int Spell;
    public int Landing;
    public int Pictures;
    public int PictureFrame;
    public float SpriteSize;
    public ushort Flags;
    public short Kind;

    /// <summary>
    /// Gives every slot its own TrailSet, so no slot starts as null.
    /// </summary>
    private static TrailSet[] NewSets()
    {
        var sets = new TrailSet[MostSets];
        for (var i = 0; i < sets.Length; i++)
        {
            sets[i] = new TrailSet();
        }

        return sets;
    }
}
