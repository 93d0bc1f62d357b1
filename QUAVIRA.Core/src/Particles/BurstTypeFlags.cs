namespace QUAVIRA.Core.Particles;

/// <summary>
/// The burst type's bits.
/// </summary>
[System.Flags]
public enum BurstTypeFlags : byte
{
    /// <summary>Aim at the target.</summary>
    Aimed = 0x01,

    /// <summary>Hands-on particles.</summary>
    HandsOnParticles = 0x02,

    /// <summary>The child starts at the end.</summary>
    ChildAtEnd = 0x04,

    /// <summary>A fixed particle count.</summary>
    FixedCount = 0x08,
}
