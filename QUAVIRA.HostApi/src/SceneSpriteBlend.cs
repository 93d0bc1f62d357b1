namespace QUAVIRA.HostApi;

/// <summary>
/// How a searched palette band is applied.
/// </summary>
public enum SceneSpriteBlend
{
    /// <summary>
    /// Opaque is zero, the blend a default-initialized value applies.
    /// </summary>
    Opaque = 0,
    IndexWeighted = 1,
    Translucent = 2,
    Blended = 3,
    /// <summary>
    /// A glow's picture, added to what is behind and clipped at full brightness.
    /// </summary>
    ClippedAdditive = 4,
}

public enum SceneSpriteShape
{
    Square = 0,
    Strip = 1,
}
