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
}

public enum SceneSpriteShape
{
    Square = 0,
    Strip = 1,
}
