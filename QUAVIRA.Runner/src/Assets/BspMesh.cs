using System.Numerics;
using QUAVIRA.Content.Bsp;
using QUAVIRA.Content.Textures;

namespace QUAVIRA.Runner.Assets;

/// <summary>CPU triangulation of <see cref="BspLevel"/> faces.</summary>
public sealed class BspMesh
{
    public IReadOnlyList<MeshBatch> Batches { get; }

    /// <summary>
    /// The same geometry grouped per bsp model, in <see cref="BspLevel.Models"/> order.
    /// The draw world reorders faces into render order, so a simulation that later asks the
    /// engine about one of these models naming it by render-face range has the wrong surface
    /// (r318008).
    /// </summary>
    public IReadOnlyList<IReadOnlyList<MeshBatch>> ModelBatches { get; }

    /// <summary>
    /// The structural floor the player can stand on: the horizontal polygons flagged <see cref="TerrainFaceFlag"/>. When one
    /// ring becomes several broken polygons the engine can still leave the whole single ring floating in the hull, so the
    /// collision world is built from here rather than trusting the rings (r318003).
    /// </summary>
    public IReadOnlyList<Vector3[]> TerrainFaces { get; }

    /// <summary>
    /// The wad's texture order must match the texinfos' TextureIndex, since the converted images
    /// are indexed by it.
    /// </summary>
    public BspMesh(BspLevel level, TextureWad wad)
    {
        var textures = wad.Textures.Select(t => ToImage(wad, t)).ToArray();
        var all = new List<MeshBatch>();
        // Grouped by the face's owning bsp model, preserving bsp order, so a communal sub-level batch renders before the
        // overlapping main-map model (r318008).
        var byModel = level.Models.Select(_ => new List<MeshBatch>()).ToArray();
        // Faces claimed by no model keep -1 and are filed under model 0. The bound on f keeps a
        // model whose range runs past the face array from writing out of range.
        var owner = new int[level.Faces.Count];
        Array.Fill(owner, -1);
        for (int m = 0; m < level.Models.Count; ++m)
            for (int f = level.Models[m].FirstFace; f < level.Models[m].FirstFace + level.Models[m].FaceCount && f < owner.Length; ++f)
                owner[f] = m;
        var terrain = new List<Vector3[]>();
        for (int i = 0; i < level.Faces.Count; ++i)
        {
            var face = level.Faces[i];
            var info = level.TexInfos[face.TexInfoIndex];
            // A face with fewer than three edges is no polygon. No-draw faces and faces naming a
            // texture past the wad's end are dropped from every list.
            if (info.IsNoDraw || info.TextureIndex >= textures.Length || face.SurfEdgeCount < 3) continue;
            // Terrain floors honour the sliced plane the engine clips the player against, so their mesh honours it too (r318003).
            // The walkable floor is torn along the engine's own flags, not along a snap of its normal (r318003, r318005).
            if (info.Flags > 0 && (info.Flags & TerrainFaceFlag) != 0)
            {
                // Only exactly horizontal terrain planes become floor. A sloped terrain face is
                // dropped from both the mesh and the floor.
                if (Math.Abs(level.Planes[face.PlaneIndex].Normal.Y) == 1f) terrain.Add(Corners(level, face));
                continue;
            }
            var batch = FaceBatch(level, face, info, textures[info.TextureIndex]);
            all.Add(batch);
            // A level with no models has no per-model batches at all.
            if (byModel.Length > 0) byModel[Math.Max(owner[i], 0)].Add(batch);
        }
        Batches = all;
        ModelBatches = byModel;
        TerrainFaces = terrain;
    }

    private static Vector3[] Corners(BspLevel level, BspFace face)
    {
        var corners = new Vector3[face.SurfEdgeCount];
        for (int i = 0; i < corners.Length; ++i)
        {
            int se = level.SurfEdges[face.FirstSurfEdge + i];
            // A negative surfedge walks its edge backwards, so the edge's second vertex is the
            // corner. Surfedge 0 always reads Vertex0.
            corners[i] = level.Vertices[se >= 0 ? level.Edges[se].Vertex0 : level.Edges[-se].Vertex1] * WorldPerBspUnit;
        }
        return corners;
    }

    private static MeshBatch FaceBatch(BspLevel level, BspFace face, BspTexInfo info, TextureImage texture)
    {
        var verts = new List<float>();
        short n = face.SurfEdgeCount;
        for (int k = 0; k < n; ++k)
        {
            int se = level.SurfEdges[face.FirstSurfEdge + k];
            var p = level.Vertices[se >= 0 ? level.Edges[se].Vertex0 : level.Edges[-se].Vertex1];
            float s = p.X * info.SAxis.X + p.Y * info.SAxis.Y + p.Z * info.SAxis.Z + info.SAxis.W;
            float t = p.X * info.TAxis.X + p.Y * info.TAxis.Y + p.Z * info.TAxis.Z + info.TAxis.W;
            // The engine lights each corner from its own stored lighting word and interpolates the bilinear
            // rasterizer across the face (r318002).
            float light = BspVertexLight.Corner(level, face.FirstSurfEdge + k);
            // Taking out the offset and adding a quarter of it back gives (dot + 0.25 W) / 32: a
            // dot of 64 with W = 8 gives u = 2.0625.
            float u = (s - info.SAxis.W + TextureOriginWeight * info.SAxis.W) / TextureScaleUnits;
            float v = (t - info.TAxis.W + TextureOriginWeight * info.TAxis.W) / TextureScaleUnits;
            // The engine's texture origin point does not lie on its own plane, by a quarter of the offset: reading a bsp that
            // way is off by exactly that much, and only on the surfaces a texture aligns off the origin. The floor at floor_2
            // (face 777, s-origin 248.0005 = 7.75 x 32.0000 exactly) cost a 0.25-scaled-unit slit at its x-seam, under the
            // player's body (r318005).
            // A corner leaves the BSP vertex array in bsp units; the engine measures the world in 16x of them.
            verts.AddRange(new[] { p.X * WorldPerBspUnit, p.Y * WorldPerBspUnit, p.Z * WorldPerBspUnit, u, v, BspVertexLight.Brightness(light), 0f, 0f });
        }
        var idx = new List<int>();
        // A fan from corner 0: five corners give (0,1,2), (0,2,3), (0,3,4), which is n-2 triangles
        // in all.
        for (int k = 1; k + 1 < n; ++k) idx.AddRange(new[] { 0, k, k + 1 });
        return new MeshBatch(verts.ToArray(), idx.ToArray(), texture, null, MeshStyle.None);
    }

    private const int FullBrightness = 31;
    private const float TextureScaleUnits = 32f;   // the engine's texture-coordinate denominator in cube_draw3.cs:8919
    private const float TextureOriginWeight = 0.25f;  // the engine's origin term is value + 0.25 * offset, not value + offset
    private const float WorldPerBspUnit = 16f;
    private const int TerrainFaceFlag = 0x20000;      // includes/play.ms opcode 0xCC, `terrain_poly`

    private static TextureImage ToImage(TextureWad wad, WadTexture t)
    {
        // At full brightness (build_textured_surface_batch's fall-through, cube_draw3.cs:8034).
        var pal = wad.Palettes[t.PaletteIndex];
        var px = t.Mips[0].Span;
        var rgba = new byte[t.Width * t.Height * 4];
        for (int i = 0; i < px.Length; ++i)
            Rgb565.Write(pal.Color(FullBrightness, px[i]), 255, rgba, i * 4);
        return new TextureImage(t.Width, t.Height, rgba);
    }
}

/// <summary>
/// Corner yields 0..31, and Brightness places that at the middle of one of 32 rows: 0 gives
/// 0.015625 and 31 gives 0.984375.
/// </summary>
public static class BspVertexLight
{
    public const float Full = 31f;

    private const int ShadeRows = 32;

    /// <summary>
    /// A level counts as full-bright when it has fewer words than half its surfedges: 100 surfedges
    /// with 49 words counts as none.
    /// </summary>
    public static bool IsFullBright(BspLevel level) => level.Lighting.Count * 2 < level.SurfEdges.Count;

    /// <summary>The stored word, clamped to the engine's own saturation value at both ends; full where the level carries none.</summary>
    public static float Corner(BspLevel level, int surfEdge)
    {
        if (IsFullBright(level) || surfEdge >= level.Lighting.Count) return Full;
        // The word is read as signed 16 bits, so a word with bit 15 set comes out negative and
        // clamps to 0.
        return Math.Clamp((short)level.Lighting[surfEdge], 0f, Full);
    }

    // play.ms's blend computes 2128*(shade value)*256 and the one range dereference that saturates both ends is
    // process_lightmap's, so a corner word of 521..527 drives the colormap to 31.016 while at most 520 keeps 30.969 (r318011).
    public static float Brightness(float light) => (Math.Clamp(light, 0f, Full) + 0.5f) / 32f;
}
