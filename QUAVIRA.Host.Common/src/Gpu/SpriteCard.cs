using System.Numerics;
using QUAVIRA.HostApi;

namespace QUAVIRA.Host.Common.Gpu;

/// <summary>How a scene sprite stands before a view and how bright its blend draws it, the same for the GPU
/// renderer and the software drawing.</summary>
internal static class SpriteCard
{
    /// <summary>The extra brightness an additive sprite takes.</summary>
    const float WeightedShading = 3.0f;

    /// <summary>The extra brightness a clipped additive sprite takes.</summary>
    const float GlowShading = 4.0f;

    /// <summary>The brightness a sprite's blend draws it with.</summary>
    public static float Shading(SceneSpriteBlend blend) => blend switch {
        SceneSpriteBlend.IndexWeighted => WeightedShading,
        SceneSpriteBlend.ClippedAdditive => GlowShading,
        _ => 1,
    };

    /// <summary>
    /// A flat sprite's placement: a beam stretched between its two ends and turned to face the eye,
    /// or a card turned by its own angle in the view's plane; null for a beam seen end on.
    /// </summary>
    public static (SceneMatrix Rows, Vector3 At)? Placing(in SceneSprite sprite, in ViewPoint view) {
        var at = new Vector3(sprite.Position.X, sprite.Position.Y, sprite.Position.Z);
        if (sprite.Shape == SceneSpriteShape.Strip) {
            var to = new Vector3(sprite.To.X, sprite.To.Y, sprite.To.Z);
            var middle = (at + to) * 0.5f;
            // The crosswise axis is perpendicular to both the beam and the line to the eye, so the
            // beam's face turns toward the viewer.
            var across = Vector3.Cross(to - at, view.Eye - middle);
            // This is near zero when the eye lies on the beam's own line; there is then no face to
            // show.
            if (across.LengthSquared() < 1e-6f) {
                return null;
            }
            var right = Vector3.Normalize(across) * sprite.Width;
            // The beam's length spans the card's up axis, from the 'to' end back to 'at' about the
            // middle; the sprite's Height plays no part.
            var up = at - to;
            var forward = Vector3.Normalize(Vector3.Cross(right, up));
            return (Rows(right, up, forward), middle);
        }
        // Turn is in radians within the view plane; at 0 the card's axes are SpriteRight × Width
        // and SpriteUp × Height.
        var (sin, cos) = MathF.SinCos(sprite.Turn);
        var cardRight = (view.SpriteRight * cos + view.SpriteUp * sin) * sprite.Width;
        var cardUp = (view.SpriteUp * cos - view.SpriteRight * sin) * sprite.Height;
        return (Rows(cardRight, cardUp, view.Forward), at);
    }

    /// <summary>The matrix whose rows are three axes: a row vector times it maps the unit X axis to x.</summary>
    public static SceneMatrix Rows(Vector3 x, Vector3 y, Vector3 z) => new(x.X, x.Y, x.Z, y.X, y.Y, y.Z, z.X, z.Y, z.Z);
}
