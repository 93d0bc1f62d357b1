namespace QUAVIRA.Runner.Assets;

/// <summary>One textured batch of triangles with its lightmap and draw style; <see cref="Stride"/> is the number
/// of floats per vertex.</summary>
public sealed record MeshBatch(float[] Vertices, int[] Indices, TextureImage Texture,
    TextureImage Lightmap, MeshStyle Style, int Cut = 0)
{
    /// <summary>
    /// Vertex i starts at Vertices[i * Stride].
    /// </summary>
    public const int Stride = 8;
}
