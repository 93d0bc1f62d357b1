namespace QUAVIRA.Content.Models;

/// <summary>
/// One corner slot in a detail level's corner pool: a vertex index plus
/// its <see cref="U"/> and <see cref="V"/> texture coordinates as stored.
/// </summary>
public readonly record struct PolygonCorner(
    short Vertex,
    short U,
    short V);
