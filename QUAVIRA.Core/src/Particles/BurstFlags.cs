namespace QUAVIRA.Core.Particles;

/// <summary>
/// A burst's per-particle option bits.
/// </summary>
[System.Flags]
public enum BurstFlags : byte
{
    /// <summary>Speed and direction in the local axes.</summary>
    Relative = 0x01,

    /// <summary>Hands on at a hit.</summary>
    HandsOnAtHit = 0x02,

    /// <summary>Unhindered by the level.</summary>
    Unhindered = 0x04,

    /// <summary>The child keeps the speed.</summary>
    ChildKeepsSpeed = 0x10,

    /// <summary>The child starts at the hit.</summary>
    ChildAtHit = 0x20,

    /// <summary>Bouncing.</summary>
    Bouncing = 0x40,
}
