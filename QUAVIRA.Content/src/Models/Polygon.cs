namespace QUAVIRA.Content.Models;

/// <summary>
/// One polygon record. <see cref="CornerCount"/> of <c>1</c> means the
/// record is a sprite-quad.
/// </summary>
public readonly record struct Polygon(
    int FirstCorner,
    int CornerCount,
    int Texture,
    int MeshGroup,
    PolygonStyle Style)
{
    /// <summary>True when this is a sprite-quad rather than a real polygon.</summary>
    public bool IsSprite => CornerCount== 1;
}
