namespace QUAVIRA.Host.Sdl.Gpu;

using System.Numerics;
using SDL;
using QUAVIRA.Runner.Assets;

/// <summary>
/// Gathers vertices, CPU-side, into render parts — the object-space geometry of one model, grouped by texture, lightmap, style, facing and
/// group. The floats through <see cref="Add"/> are laid out eight to a vertex — position, normal, U, V — and each part turns the positions into
/// one bounding sphere.
/// </summary>
internal sealed class MeshBuilder
{
    private readonly Dictionary<(nint Texture, nint Lightmap, MeshStyle Style, Facing Facing, int Group), (List<float> Vertices, List<uint> Indices)> _parts = new();

    private const int Stride = 8;

    /// <summary>Whether anything has been gathered.</summary>
    public bool IsEmpty => _parts.Count == 0;

    public void Add(ReadOnlySpan<float> vertices, ReadOnlySpan<int> indices, nint texture, nint lightmap, MeshStyle style,
        Facing facing = Facing.Both, int group = 0)
    {
        // A sprite's mesh is of the front whatever it is stamped.
        var key = (texture, lightmap, style, (style & MeshStyle.Sprite) != 0 ? Facing.Front : facing, group);
        if (!_parts.TryGetValue(key, out var part))
        {
            part = (new List<float>(), new List<uint>());
            _parts[key] = part;
        }

        // Indices arrive relative to this call's own vertices, so they are shifted past what the
        // part already holds. With 24 floats (3 vertices) already gathered, indices 0, 1, 2 become
        // 3, 4, 5.
        var baseVertex = (uint)(part.Vertices.Count / Stride);
        part.Vertices.AddRange(vertices);
        part.Indices.EnsureCapacity(part.Indices.Count + indices.Length);
        // A negative index wraps when cast to uint rather than failing.
        foreach (var index in indices) part.Indices.Add(baseVertex + (uint)index);
    }

    /// <summary>Uploads the gathered geometry and returns it as its render parts, in <paramref name="uploads"/>'s frame.</summary>
    public unsafe GpuMesh Build(GpuDevice gpu, GpuUploads uploads)
    {
        var (vertices, indices, parts) = Flatten(0, 0);
        var vertexBuffer = gpu.Buffer(SDL_GPUBufferUsageFlags.SDL_GPU_BUFFERUSAGE_VERTEX, (uint)(vertices.Length * sizeof(float)));
        var indexBuffer = gpu.Buffer(SDL_GPUBufferUsageFlags.SDL_GPU_BUFFERUSAGE_INDEX, (uint)(indices.Length * sizeof(uint)));
        fixed (float* v = vertices)
        fixed (uint* i = indices)
        {
            uploads.Buffer(vertexBuffer, 0, new ReadOnlySpan<byte>(v, vertices.Length * sizeof(float)));
            uploads.Buffer(indexBuffer, 0, new ReadOnlySpan<byte>(i, indices.Length * sizeof(uint)));
        }
        return new((nint)vertexBuffer, (nint)indexBuffer, parts);
    }

    /// <summary>
    /// Copies the gathered geometry into <paramref name="arena"/>'s buffers and returns its render parts — or <see langword="null"/> when it no
    /// longer fits.
    /// </summary>
    public GpuPart[]? BuildInto(GpuArena arena, GpuUploads uploads)
    {
        // Counted in whole vertices, eight floats each, since those are the arena's units.
        var vertices = _parts.Values.Sum(part => part.Vertices.Count) / Stride;
        var indices = _parts.Values.Sum(part => part.Indices.Count);
        // On failure nothing is reserved and the gathered parts stay as they were, so the same
        // builder can be tried against another arena.
        if (!arena.TryAllocate(vertices, indices, out var firstVertex, out var firstIndex)) return null;

        var (flatVertices, flatIndices, parts) = Flatten(firstVertex, firstIndex);
        arena.Upload(uploads, firstVertex, flatVertices, firstIndex, flatIndices);
        return parts;
    }

    /// <summary>
    /// Lays the parts end to end at the given base offsets and returns the arrays and the render parts.
    /// </summary>
    private (float[] Vertices, uint[] Indices, GpuPart[] Parts) Flatten(int vertexBase, int indexBase)
    {
        var vertices = new float[_parts.Values.Sum(part => part.Vertices.Count)];
        var indices = new uint[_parts.Values.Sum(part => part.Indices.Count)];
        var parts = new GpuPart[_parts.Count];
        var vertexOffset = 0;
        var indexOffset = 0;
        var i = 0;
        foreach (var ((texture, lightmap, style, facing, group), (partVertices, partIndices)) in _parts)
        {
            var (centre, radius) = Sphere(partVertices, facing is Facing.Front or Facing.Back);
            parts[i++] = new(
                (uint)(indexBase + indexOffset), (uint)partIndices.Count, vertexBase + vertexOffset / Stride,
                texture, lightmap, style, facing, centre, radius, group);
            // Indices are copied as they are, still relative to their own part; the part's first
            // vertex is carried separately for the draw.
            partVertices.CopyTo(vertices, vertexOffset);
            partIndices.CopyTo(indices, indexOffset);
            var v = vertexOffset + partVertices.Count;
            indexOffset += partIndices.Count;
            vertexOffset = v;
        }
        return (vertices, indices, parts);
    }

    /// <summary>
    /// The sphere that parts are culled by. Its centre is the middle of the geometry's box rather than its own centre of gravity.
    /// </summary>
    /// <remarks>When <paramref name="sprite"/> is set, each vertex's UV offset is added to its distance from the centre.</remarks>
    private static (Vector3 Centre, float Radius) Sphere(List<float> vertices, bool sprite)
    {
        // With no vertices, min and max keep these extremes, their middle works out to the origin,
        // and the radius stays 0.
        var min = new Vector3(float.MaxValue);
        var max = new Vector3(float.MinValue);
        for (var v = 0; v < vertices.Count; v += Stride)
        {
            var p = new Vector3(vertices[v], vertices[v + 1], vertices[v + 2]);
            min = Vector3.Min(min, p);
            max = Vector3.Max(max, p);
        }
        // For a box from (0, 0, 0) to (2, 4, 0), the centre is (1, 2, 0).
        var centre = (min + max) / 2;
        var radius = 0f;
        for (var v = 0; v < vertices.Count; v += Stride)
        {
            var distance = Vector3.Distance(centre, new(vertices[v], vertices[v + 1], vertices[v + 2])) +
                (sprite ? new Vector2(vertices[v + 6], vertices[v + 7]).Length() : 0);
            radius = Math.Max(radius, distance);
        }
        return (centre, radius);
    }
}

/// <summary>
/// One slab of a map's geometry, every rendered part's vertices and indices running through it back to back. Allocations are handed out in
/// order and never overlap; <see cref="Reset"/> starts the slab over.
/// </summary>
internal sealed class GpuArena : IDisposable
{
    private readonly GpuDevice _gpu;
    private readonly int _vertexCapacity;
    private readonly int _indexCapacity;
    private int _vertices;
    private int _indices;

    public unsafe GpuArena(GpuDevice gpu, int vertices, int indices)
    {
        (_gpu, _vertexCapacity, _indexCapacity) = (gpu, vertices, indices);
        // Eight floats, or 32 bytes, per vertex. This has to agree with MeshBuilder's stride, or
        // the offsets in Upload will not line up with the parts.
        Vertices = gpu.Buffer(SDL_GPUBufferUsageFlags.SDL_GPU_BUFFERUSAGE_VERTEX, (uint)(vertices * 8 * sizeof(float)));
        Indices = gpu.Buffer(SDL_GPUBufferUsageFlags.SDL_GPU_BUFFERUSAGE_INDEX, (uint)(indices * sizeof(uint)));
    }

    public unsafe SDL_GPUBuffer* Vertices { get; }
    public unsafe SDL_GPUBuffer* Indices { get; }

    /// <summary>The whole slab viewed as one mesh.</summary>
    public unsafe GpuMesh Mesh => new((nint)Vertices, (nint)Indices, Array.Empty<GpuPart>());

    /// <summary>How full the slab is, as the larger of its two supplies.</summary>
    public float Fill => Math.Max((float)_vertices / _vertexCapacity, (float)_indices / _indexCapacity);

    /// <summary>Reserves room for a piece of geometry — <see langword="false"/> when what is left of the slab will not hold it.</summary>
    public bool TryAllocate(int vertices, int indices, out int firstVertex, out int firstIndex)
    {
        (firstVertex, firstIndex) = (_vertices, _indices);
        // The out values are the cursor even when this fails, but nothing is reserved then.
        if (_vertices + vertices > _vertexCapacity || _indices + indices > _indexCapacity) return false;
        (_vertices, _indices) = (_vertices + vertices, _indices + indices);
        return true;
    }

    /// <summary>Starts the slab over, so it can be carved again without being made again.</summary>
    public void Reset() => (_vertices, _indices) = (0, 0);

    /// <summary>Puts one piece of geometry where <see cref="TryAllocate"/> said to — in <paramref name="uploads"/>' frame.</summary>
    public unsafe void Upload(GpuUploads uploads, int firstVertex, float[] vertices, int firstIndex, uint[] indices)
    {
        fixed (float* v = vertices)
        fixed (uint* i = indices)
        {
            // Offsets are in bytes, so vertex 10 starts at byte 320 and index 10 at byte 40.
            uploads.Buffer(Vertices, (uint)(firstVertex * 8 * sizeof(float)), new ReadOnlySpan<byte>(v, vertices.Length * sizeof(float)));
            uploads.Buffer(Indices, (uint)(firstIndex * sizeof(uint)), new ReadOnlySpan<byte>(i, indices.Length * sizeof(uint)));
        }
    }

    public unsafe void Dispose()
    {
        // Every part carved from this slab draws from these buffers, so none of them can be used
        // afterwards.
        SDL3.SDL_ReleaseGPUBuffer(_gpu.Device, Vertices);
        SDL3.SDL_ReleaseGPUBuffer(_gpu.Device, Indices);
    }
}
