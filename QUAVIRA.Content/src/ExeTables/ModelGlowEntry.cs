using System.Numerics;

namespace QUAVIRA.Content.ExeTables;

/// <summary>
/// One of the 33 glow entries (picture, size, position, next chain index; 20 bytes).
/// </summary>
public readonly record struct ModelGlowEntry(short Picture, int Size, Vector3 Position, short Next);
