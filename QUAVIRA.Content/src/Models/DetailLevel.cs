namespace QUAVIRA.Content.Models;

/// <summary>
/// One detail level inside a <see cref="ModelPart"/>. The corner pool and the
/// polygon list are stored separately.
/// </summary>
/// <param name="Corners">Corner pool referenced by the polygons.</param>
/// <param name="Polygons">Polygon records. A polygon may be a sprite
/// quad, a triangle, or a quad.</param>
public sealed record DetailLevel(
    IReadOnlyList<PolygonCorner> Corners,
    IReadOnlyList<Polygon> Polygons);
