namespace QUAVIRA.Runner.Assets;

/// <summary>A picture placed in a mesh pass at a point, with its size and texture.</summary>
public sealed record MeshSprite(float X, float Y, float Z, float Width, float Height, TextureImage Texture,
    bool YLocked = false);
