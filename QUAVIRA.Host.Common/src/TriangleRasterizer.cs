/*
 * Rasterizes a mesh batch into a Framebuffer's color, depth and pick arrays in software. Draw
 * places each vertex with the batch's rotation and offset, moves it into camera space and passes
 * the result to DrawCameraSpace. DrawCameraSpace drops batches and triangles lying wholly outside
 * one view plane, culls back faces when the style asks, clips against the near plane and fans the
 * clipped polygon into Fill. Fill walks the triangle's screen bounding box with barycentric
 * weights, and Shade takes one of several paths from the batch style: cutout discard, luma
 * weighting, alpha mix, averaged translucency, or an opaque write with an optional bilinear
 * lightmap. CurrentPick and CurrentAlpha are read once per batch, and the scratch arrays are
 * reused across calls on one instance.
 */
using System;

namespace QUAVIRA.Host.Common;

public sealed class TriangleRasterizer {
    /// <summary>
    /// Floats per vertex: position x, y, z, then texture u, v, brightness and lightmap u, v, in the
    /// order Project reads them.
    /// </summary>
    private const int Attributes = 8;
    /// <summary>
    /// Threshold on the signed double area in square pixels; smaller projected triangles are
    /// skipped, so 1/doubleArea stays finite.
    /// </summary>
    private const float MinimumArea = 1e-06f;

    /// <summary>
    /// Stored into target.Pick for each pixel an opaque surface writes; the blended, weighted and
    /// translucent paths leave pick as it was.
    /// </summary>
    public int CurrentPick { get; set; } = -1;

    /// <summary>How much of what is drawn next covers what is behind it; below 1 it mixes and leaves depth and
    /// pick alone.</summary>
    public float CurrentAlpha { get; set; } = 1;

    /// <summary>
    /// The rotation is applied as a row vector times the matrix, then the offset is added;
    /// placed.Brightness scales only attribute 5, the per-vertex brightness.
    /// </summary>
    public void Draw(Framebuffer target, in ViewTransform view, in PlacedBatch placed) {
        QUAVIRA.Runner.Assets.MeshBatch batch = placed.Batch;
        float[] v = batch.Vertices;
        // Transformed into camera space once per draw, not once per use.
        if (_camera.Length < v.Length) _camera = new float[v.Length];
        float[] c = _camera;
        QUAVIRA.HostApi.SceneMatrix r = placed.Rotation;
        QUAVIRA.HostApi.SceneVec3 o = placed.Offset;
        // Steps one whole vertex at a time, so v.Length is expected to be a multiple of 8.
        for (int i = 0; i < v.Length; i += Attributes) {
            float x = v[i], y = v[i + 1], z = v[i + 2];
            float worldX = x * r.M11 + y * r.M21 + z * r.M31 + o.X;
            float worldY = x * r.M12 + y * r.M22 + z * r.M32 + o.Y;
            float worldZ = x * r.M13 + y * r.M23 + z * r.M33 + o.Z;
            var (ex, ey, ez) = view.ToCamera(worldX, worldY, worldZ);
            c[i] = ex; c[i + 1] = ey; c[i + 2] = ez;
            // The five non-position attributes go into the copy before brightness is scaled there,
            // so the batch's own vertex array is not written.
            Array.Copy(v, i + 3, c, i + 3, 5);
            c[i + 5] *= placed.Brightness;
        }
        // vertexCount comes from the batch, because _camera can be longer than this batch after an
        // earlier, larger one.
        DrawCameraSpace(target, in view, batch, c, v.Length / Attributes);
    }

    public void DrawCameraSpace(Framebuffer target, in ViewTransform view,
                                QUAVIRA.Runner.Assets.MeshBatch batch, float[] camera, int vertexCount) {
        // Grows only. Outcodes are indexed by vertex number, so each index in batch.Indices must
        // be below vertexCount.
        if (_outcodes.Length < vertexCount) _outcodes = new int[vertexCount];
        // Starts with all bits set and ANDs in each vertex's code: a surviving bit means every
        // vertex is outside that same plane, and the whole batch is skipped. With zero vertices
        // the -1 survives and nothing is drawn.
        int allOut = -1;
        for (int i = 0; i < vertexCount; i++) {
            _outcodes[i] = Outcode(in view, target, camera, i * Attributes);
            allOut &= _outcodes[i];
        }
        if (allOut != 0) return;

        int[] indices = batch.Indices;
        Surface surface = new Surface(batch, CurrentPick, CurrentAlpha);
        for (int i = 0; i + 2 < indices.Length; i += 3) {
            int a = indices[i], b = indices[i + 1], c = indices[i + 2];
            // Same test per triangle; a triangle crossing side planes is kept and trimmed later by
            // Fill's clamped bounding box.
            if ((_outcodes[a] & _outcodes[b] & _outcodes[c]) != 0) continue;
            if (surface.OneSided && BackFacing(camera, a, b, c)) continue;
            // Returns 0 to 4 vertices in _polygon; with 0 the fan loop below does nothing.
            int count = ClipNear(camera, a, b, c, _polygon);
            // Fan triangulation; convexity is preserved by the clip.
            for (int k = 1; k + 1 < count; k++)
                Fill(target, in view, in surface, _polygon, 0, k, k + 1);
        }
    }

    /// <summary>
    /// The normal is AB × AC in camera space, where the eye is the origin, so its dot product with
    /// A's position is positive when the face points away from the eye for the batch's winding.
    /// </summary>
    private static bool BackFacing(float[] v, int a, int b, int c) {
        int ao = a * Attributes, bo = b * Attributes, co = c * Attributes;
        float abx = v[bo] - v[ao], aby = v[bo + 1] - v[ao + 1], abz = v[bo + 2] - v[ao + 2];
        float acx = v[co] - v[ao], acy = v[co + 1] - v[ao + 1], acz = v[co + 2] - v[ao + 2];
        float nx = aby * acz - abz * acy;
        float ny = abz * acx - abx * acz;
        float nz = abx * acy - aby * acx;
        return nx * v[ao] + ny * v[ao + 1] + nz * v[ao + 2] > 0f;
    }

    /// <summary>
    /// Bit flags for the planes a camera-space vertex lies outside of, combined by OR in Outcode.
    /// </summary>
    private const int Behind = 1, LeftOut = 2, RightOut = 4, TopOut = 8, BottomOut = 16;

    /// <summary>
    /// Compares x·focal with the screen edges scaled by z instead of dividing by z. Camera y grows
    /// upward, so TopOut tests against +CenterY. Example: CenterX 320, z 100, focal 160 sets
    /// LeftOut for x below -200.
    /// </summary>
    private static int Outcode(in ViewTransform view, Framebuffer target, float[] v, int at) {
        float screenX = v[at] * view.FocalLength;
        float screenY = v[at + 1] * view.FocalLength;
        float z = v[at + 2];
        return (z < ViewTransform.NearPlane ? Behind : 0)
            | (screenX < -view.CenterX * z ? LeftOut : 0)
            | (screenX > (target.Width - view.CenterX) * z ? RightOut : 0)
            | (screenY > view.CenterY * z ? TopOut : 0)
            | (screenY < -(target.Height - view.CenterY) * z ? BottomOut : 0);
    }

    // Sutherland-Hodgman against the near plane only: near is where the
    // perspective divide is ill-defined or points flip behind the camera, and
    // a convex triangle stays convex, so the fan triangulation holds.
    private float[] _camera = new float[512];
    private int[] _outcodes = new int[64];
    private readonly float[] _polygon = new float[32]; // 4 clipped vertices x 8

    /// <summary>
    /// Walks the edges a→b, b→c, c→a, keeping inside vertices and adding a crossing point where an
    /// edge changes side. Example: z 32 to 96 with the plane at 64 gives t = (64 - 32) / (96 - 32)
    /// = 0.5, the midpoint in all eight attributes.
    /// </summary>
    private static int ClipNear(float[] vertices, int a, int b, int c, float[] output) {
        int count = 0;
        for (int i = 0; i < 3; i++) {
            int current = i == 0 ? a : i == 1 ? b : c;
            int next = i == 0 ? b : i == 1 ? c : a;
            int co = current * Attributes, no = next * Attributes;
            bool currentInside = vertices[co + 2] >= ViewTransform.NearPlane;
            bool nextInside = vertices[no + 2] >= ViewTransform.NearPlane;
            if (currentInside) {
                Array.Copy(vertices, co, output, count * Attributes, Attributes);
                count++;
            }
            if (currentInside != nextInside) {
                // The denominator is not zero, because one z is at or beyond the plane and the
                // other is short of it.
                float t = (ViewTransform.NearPlane - vertices[co + 2]) / (vertices[no + 2] - vertices[co + 2]);
                for (int k = 0; k < Attributes; k++)
                    output[count * Attributes + k] = vertices[co + k] + t * (vertices[no + k] - vertices[co + k]);
                count++;
            }
        }
        return count;
    }

    /// <summary>
    /// Edge functions are divided by the signed double area, so for either winding all three
    /// weights are non-negative inside and sum to 1.
    /// </summary>
    private static void Fill(Framebuffer target, in ViewTransform view, in Surface surface,
                             float[] v, int i0, int i1, int i2) {
        Projected p0 = Project(in view, v, i0);
        Projected p1 = Project(in view, v, i1);
        Projected p2 = Project(in view, v, i2);

        float doubleArea = (p1.X - p0.X) * (p2.Y - p0.Y) - (p2.X - p0.X) * (p1.Y - p0.Y);
        if (MathF.Abs(doubleArea) < MinimumArea) return;

        // Clamping the box to the framebuffer is what trims triangles that reach past the side
        // planes; a box wholly off screen fails the check below.
        int minX = Math.Max(0, (int)MathF.Floor(MathF.Min(p0.X, MathF.Min(p1.X, p2.X))));
        int maxX = Math.Min(target.Width - 1, (int)MathF.Ceiling(MathF.Max(p0.X, MathF.Max(p1.X, p2.X))));
        int minY = Math.Max(0, (int)MathF.Floor(MathF.Min(p0.Y, MathF.Min(p1.Y, p2.Y))));
        int maxY = Math.Min(target.Height - 1, (int)MathF.Ceiling(MathF.Max(p0.Y, MathF.Max(p1.Y, p2.Y))));
        if (minX > maxX || minY > maxY) return;

        float invArea = 1f / doubleArea;
        // Change of w0 and w1 for one pixel step in x, the x derivative of each edge function, so
        // the inner loop adds instead of recomputing.
        float stepW0 = (p1.Y - p2.Y) * invArea;
        float stepW1 = (p2.Y - p0.Y) * invArea;

        for (int py = minY; py <= maxY; py++) {
            // Weights are evaluated at pixel centres, half a pixel in.
            float sampleX = minX + 0.5f;
            float sampleY = py + 0.5f;
            float w0 = ((p1.X - sampleX) * (p2.Y - sampleY) - (p2.X - sampleX) * (p1.Y - sampleY)) * invArea;
            float w1 = ((p2.X - sampleX) * (p0.Y - sampleY) - (p0.X - sampleX) * (p2.Y - sampleY)) * invArea;
            int row = py * target.Width;
            for (int px = minX; px <= maxX; px++) {
                // w2 is derived rather than stepped, since the three weights sum to 1.
                float w2 = 1f - w0 - w1;
                if (w0 >= 0 && w1 >= 0 && w2 >= 0)
                    Shade(target, in surface, row + px, in p0, in p1, in p2, w0, w1, w2);
                w0 += stepW0;
                w1 += stepW1;
            }
        }
    }

    /// <summary>
    /// Perspective-correct: Project stored each attribute divided by z, these are blended linearly
    /// in screen space, then multiplied by z = 1 / interpolated 1/z.
    /// </summary>
    private static void Shade(Framebuffer target, in Surface surface, int pixel,
                              in Projected p0, in Projected p1, in Projected p2,
                              float w0, float w1, float w2) {
        float[] depth = target.Depth;
        float invZ = w0 * p0.InvZ + w1 * p1.InvZ + w2 * p2.InvZ;
        // Larger 1/z is nearer, so only a strictly nearer pixel is shaded.
        if (invZ <= depth[pixel]) return;

        float z = 1f / invZ;
        float u = (w0 * p0.U + w1 * p1.U + w2 * p2.U) * z;
        float v = (w0 * p0.V + w1 * p1.V + w2 * p2.V) * z;
        // Wrap repeats the texture; texel and row address 4-byte RGBA texels.
        int texel = Wrap((int)MathF.Floor(u * surface.Width), surface.Width);
        int texelRow = Wrap((int)MathF.Floor(v * surface.Height), surface.Height);
        byte[] texels = surface.Texels;
        int texelAt = (texelRow * surface.Width + texel) * 4;

        // A masked texture cutout has transparent texels; overlay triangles
        // share depth with the wall behind and must not overwrite it there.
        if (surface.Masked && texels[texelAt + 3] == 0) return;

        float brightness = (w0 * p0.Bright + w1 * p1.Bright + w2 * p2.Bright) * z;

        // Sprite faces: per-pixel luma weighting, not a blend.
        if (surface.IndexWeighted) {
            // Texel alpha minus Cut is the weight out of 256: alpha 192 with Cut 64 gives 128,
            // that is 0.5 times surface.Alpha. Depth and pick stay as they were.
            int weight = texels[texelAt + 3] - surface.Cut;
            if (weight > 0) Weigh(target.Rgba, pixel * 4, texels, texelAt, brightness, weight / 256f * surface.Alpha);
            return;
        }

        // Blended surfaces mix over what is drawn by the texel's alpha,
        // scaled by brightness, and leave depth and pick untouched.
        if (surface.Blended) {
            // Mix clamps this weight to 0..1; brightness changes only the texel's share, not its
            // color.
            Mix(target.Rgba, pixel * 4, texels, texelAt, brightness * texels[texelAt + 3] / 255f * surface.Alpha);
            return;
        }

        // Brightness above 1 can push these past 255; they are clamped when written.
        float r = texels[texelAt] * brightness;
        float g = texels[texelAt + 1] * brightness;
        float b = texels[texelAt + 2] * brightness;

        byte[] luxels = surface.Luxels;
        if (luxels != null) {
            float lu = (w0 * p0.LightU + w1 * p1.LightU + w2 * p2.LightU) * z;
            float lv = (w0 * p0.LightV + w1 * p1.LightV + w2 * p2.LightV) * z;
            // Bilinear across the sampled grid: stepping texel by texel is
            // what produced the wall bands in the lightmap.
            float fu = lu * surface.LightWidth - 0.5f;
            // The -0.5 puts samples at luxel centres: with LightWidth 4 and lu 0.5, fu is 1.5, so
            // columns 1 and 2 blend equally with tx 0.5.
            float fv = lv * surface.LightHeight - 0.5f;
            int column = (int)MathF.Floor(fu);
            int row = (int)MathF.Floor(fv);
            float tx = fu - column, ty = fv - row;
            var (r00, g00, b00) = LightAt(in surface, luxels, column, row);
            var (r10, g10, b10) = LightAt(in surface, luxels, column + 1, row);
            var (r01, g01, b01) = LightAt(in surface, luxels, column, row + 1);
            var (r11, g11, b11) = LightAt(in surface, luxels, column + 1, row + 1);
            // A luxel of 255 leaves the channel unchanged; lower values darken it.
            r *= (Lerp(Lerp(r00, r10, tx), Lerp(r01, r11, tx), ty)) / 255f;
            g *= (Lerp(Lerp(g00, g10, tx), Lerp(g01, g11, tx), ty)) / 255f;
            b *= (Lerp(Lerp(b00, b10, tx), Lerp(b01, b11, tx), ty)) / 255f;
        }

        byte[] rgba = target.Rgba;
        int offset = pixel * 4;
        // Neither branch writes depth or pick, so a surface drawn later behind this one still
        // passes the depth test. Example: Alpha 1 on a translucent surface mixes in half of the
        // new color.
        if (surface.Translucent || surface.Alpha < 1) {
            // Average rather than alpha-blend: a translucent texel (alpha <
            // 255) split into several drawn triangles otherwise blended once
            // per triangle, so dark texels darkened the rendering. The source
            // keeps the 192-alpha effect without the seams. A surface's own
            // alpha mixes it by that much, and a translucent one by half of it.
            float mix = surface.Translucent ? surface.Alpha / 2f : surface.Alpha;
            rgba[offset] = (byte)(rgba[offset] + (System.Math.Min(r, 255f) - rgba[offset]) * mix);
            rgba[offset + 1] = (byte)(rgba[offset + 1] + (System.Math.Min(g, 255f) - rgba[offset + 1]) * mix);
            rgba[offset + 2] = (byte)(rgba[offset + 2] + (System.Math.Min(b, 255f) - rgba[offset + 2]) * mix);
            return;
        }

        rgba[offset] = (byte)System.Math.Min(r, 255f);
        rgba[offset + 1] = (byte)System.Math.Min(g, 255f);
        rgba[offset + 2] = (byte)System.Math.Min(b, 255f);
        // Only this opaque path records depth and pick.
        depth[pixel] = invZ;
        target.Pick[pixel] = surface.Pick;
    }

    /// <summary>
    /// Moves each channel toward the texel by a weight clamped to 0..1, then clamps the result to a
    /// byte.
    /// </summary>
    private static void Mix(byte[] rgba, int o, byte[] texels, int at, float weight) {
        for (int c = 0; c < 3; c++) {
            float blended = rgba[o + c] + (texels[at + c] - rgba[o + c]) * System.Math.Clamp(weight, 0f, 1f);
            rgba[o + c] = (byte)System.Math.Clamp(blended, 0f, 255f);
        }
    }

    /// <summary>
    /// Adds the brightness-scaled texel by weight to the kept share of the existing color; the
    /// weight is not clamped, only the result.
    /// </summary>
    private static void Weigh(byte[] rgba, int o, byte[] texels, int at, float brightness, float weight) {
        for (int c = 0; c < 3; c++) {
            float blended = texels[at + c] * brightness * weight + rgba[o + c] * (1f - weight);
            rgba[o + c] = (byte)System.Math.Clamp(blended, 0f, 255f);
        }
    }

    /// <summary>
    /// Remainder that stays non-negative: Wrap(-1, 64) = (-1 + 64) % 64 = 63.
    /// </summary>
    private static int Wrap(int value, int size) => (value % size + size) % size;

    private static float Lerp(float a, float b, float t) => a + (b - a) * t;

    /// <summary>
    /// Clamps row and column to the lightmap's edges, so bilinear neighbours past the border reuse
    /// edge luxels.
    /// </summary>
    private static (byte r, byte g, byte b) LightAt(in Surface surface, byte[] luxels, int column, int row) {
        int at = (System.Math.Clamp(row, 0, surface.LightHeight - 1) * surface.LightWidth
                  + System.Math.Clamp(column, 0, surface.LightWidth - 1)) * 4;
        return (luxels[at], luxels[at + 1], luxels[at + 2]);
    }

    /// <summary>
    /// Screen y grows downward, hence CenterY minus. Every attribute is divided by z so Shade can
    /// interpolate linearly; the near clip keeps z at or above NearPlane.
    /// </summary>
    private static Projected Project(in ViewTransform view, float[] v, int index) {
        int at = index * Attributes;
        float invZ = 1f / v[at + 2];
        return new Projected(
            view.CenterX + view.FocalLength * v[at] * invZ,
            view.CenterY - view.FocalLength * v[at + 1] * invZ,
            invZ,
            v[at + 3] * invZ, v[at + 4] * invZ, v[at + 5] * invZ,
            v[at + 6] * invZ, v[at + 7] * invZ);
    }

    /// <summary>
    /// Per-batch snapshot of texture, style bits, lightmap and the current pick and alpha, built
    /// once per DrawCameraSpace call.
    /// </summary>
    private readonly struct Surface {
        public readonly int Pick;
        public readonly float Alpha;
        public readonly byte[] Texels;
        public readonly int Width, Height;
        // Texture alpha 0 is texture cutouts: fences, vines, window frames.
        public readonly bool Masked;
        // Averaged with what is behind; opaque ones overwrite.
        public readonly bool Translucent;
        // Alpha is a luma weight (192-glow light markers), not transparency.
        public readonly bool IndexWeighted;
        /// <summary>
        /// Subtracted from texel alpha in the index-weighted path; texels at or below it add
        /// nothing.
        /// </summary>
        public readonly int Cut;
        // Bit 3: alpha blend over what is already drawn.
        public readonly bool Blended;
        // Bit 4: back faces are not drawn.
        public readonly bool OneSided;
        /// <summary>
        /// Null when the batch has no lightmap, which skips the lightmap step in Shade.
        /// </summary>
        public readonly byte[] Luxels;
        public readonly int LightWidth, LightHeight;

        public Surface(QUAVIRA.Runner.Assets.MeshBatch batch, int pick, float alpha) {
            Pick = pick;
            Alpha = alpha;
            Texels = batch.Texture.Rgba;
            Width = batch.Texture.Width;
            Height = batch.Texture.Height;
            Masked = ((int)batch.Style & 1) != 0;
            Translucent = ((int)batch.Style & 2) != 0;
            IndexWeighted = ((int)batch.Style & 4) != 0;
            Cut = batch.Cut;
            Blended = ((int)batch.Style & 8) != 0;
            OneSided = ((int)batch.Style & 16) != 0;
            Luxels = batch.Lightmap?.Rgba;
            LightWidth = batch.Lightmap?.Width ?? 0;
            LightHeight = batch.Lightmap?.Height ?? 0;
        }
    }

    /// <summary>
    /// Screen position, 1/z, and every other attribute already divided by z.
    /// </summary>
    private readonly record struct Projected(
        float X, float Y, float InvZ, float U, float V, float Bright, float LightU, float LightV);
}
