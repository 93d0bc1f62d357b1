using QUAVIRA.Core.Collision;

namespace QUAVIRA.Core.Physics;

/// <summary>
/// A rectangle in world coordinates.
/// </summary>
/// <param name="MinX">MinX.</param>
/// <param name="MinZ">MinZ.</param>
/// <param name="MaxX">Exclusive.</param>
/// <param name="MaxZ">Exclusive.</param>
public readonly record struct WorldRect(float MinX, float MinZ, float MaxX, float MaxZ);
