namespace QUAVIRA.Runner.Assets;

/// <summary>How a <see cref="MeshBatch"/> is drawn, as bits both renderers read: 1 masked, 2 translucent,
/// 4 weighted by the picture's alpha, 8 blended by the picture's alpha, 16 drawn from the front only; water is
/// drawn by its own pass.</summary>
[Flags]
public enum MeshStyle
{
    None = 0,
    /// <summary>Texels of alpha 0 are cut out.</summary>
    Transparency = 1,
    /// <summary>Averaged with what is behind.</summary>
    Translucency = 2,
    /// <summary>A sprite face: each texel weighed over what is behind by its alpha above the batch's cut.</summary>
    IndexWeighted = 4,
    /// <summary>A picture with its own alpha: cut where it is 0, blended where it is partial.</summary>
    Alpha = Transparency | 8,
    /// <summary>Blended over what is behind, the way glows and effect sprites are.</summary>
    UnlitBlend = Translucency | 8,
    /// <summary>A flat card, drawn from its front only.</summary>
    Sprite = 16,
    /// <summary>A water tile, drawn by the water pass.</summary>
    Water = 32,
}
