namespace QUAVIRA.Runner.Assets;

/// <summary>A picture as RGBA bytes, four to a pixel, row by row.</summary>
public sealed record TextureImage(int Width, int Height, byte[] Rgba);
