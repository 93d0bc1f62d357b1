/*
 * Builds renderable geometry from a model's first detail level. It produces textured triangle
 * batches and single-point sprites for one animation frame, and caches each result by frame,
 * animation phases and hidden mesh-group mask. The constructor converts every part's
 * palette-indexed textures to RGBA once, dressing part 0 with overlays when they are given.
 * Animate selects up to four texture slots of part 0 whose pictures come from animated sets,
 * chosen by the phases value. Animate does not clear the caches, so results built before it keep
 * their old pictures.
 */
using System.Runtime.InteropServices;
using QUAVIRA.Content.Models;
using QUAVIRA.Content.Textures;

namespace QUAVIRA.Runner.Assets;

public sealed class ModelMesh
{
    public const int MaxAnimated = 4;
    Model _model;
    TextureImage?[][] _textures = null!;
    /// <summary>
    /// Key is (frame, phases, hidden mask); a batch list stored here is returned as is on later
    /// calls with the same key.
    /// </summary>
    Dictionary<(int Frame, ulong Phases, uint Hidden), IReadOnlyList<MeshBatch>> _poses = new();
    /// <summary>
    /// Keyed by position in _animated (not by texture slot) and by animation frame, so each decoded
    /// frame is converted to RGBA once.
    /// </summary>
    Dictionary<(int Part, int T), TextureImage> _animationImages = new();
    IReadOnlyList<AnimatedSlot> _animated = [];
    Dictionary<(int Frame, ulong Phases, uint Hidden, bool Apart), IReadOnlyList<MeshSprite>> _sprites = new();
    /// <summary>
    /// For each part, the index of its widest sprite polygon in level 0, or -1 when the part has no
    /// levels or no sprite with positive U.
    /// </summary>
    int[] _widest;
    bool _tree;
    bool _floats;
    bool _yLocked;

    public ModelMesh(Model model, IReadOnlyList<int>? overlays = null, bool tree = false, bool floats = false, bool yLocked = false)
    {
        _model = model;
        _tree = tree;
        _floats = floats;
        _yLocked = yLocked;
        _widest = [.. model.Parts.Select(p => p.Levels.Count > 0 ? Widest(p.Levels[0]) : -1)];
        _textures = new TextureImage?[model.Parts.Count][];

        for (int p = 0; p < _textures.Length; p++)
        {
            ModelPart part = model.Parts[p];
            // Overlays apply to part 0 only, and only when at least one is given; other parts use
            // their own textures with the model palette.
            _textures[p] = p == 0 && overlays is not null && overlays.Count > 0
                ? ModelCostume.Dress(model, overlays, (t, colours) => ToImage(t, model.Palette, colours))
                : [.. part.Textures.Select(t => ToImage(t, model.Palette))];
        }
    }

    public Model Model => _model;

    public IReadOnlyList<MeshBatch> Pose(int frame, bool keep = true) => Pose(frame, 0, 0, keep);

    public void Animate(IReadOnlyList<AnimatedSlot> slots)
    {
        // The unsigned compare drops negative slots and slots past part 0's texture count; of the
        // rest, the first four in input order are kept.
        _animated = new List<AnimatedSlot>(slots.Where(a => (uint)a.Slot < (uint)_textures[0].Length).Take(MaxAnimated));
    }

    public IReadOnlyList<MeshBatch> Pose(int frame, ulong phases, uint hidden, bool keep = true)
    {
        // With nothing animated the phases cannot change any picture, so zeroing them keeps one
        // cache entry per frame and mask.
        if (_animated.Count == 0)
            phases = 0;

        IReadOnlyList<MeshBatch>? batches;
        if (!_poses.TryGetValue((frame, phases, hidden), out batches))
        {
            batches = BuildPose(frame, phases, hidden);

            // With keep false the batches are built fresh and not stored, so repeated calls
            // rebuild them.
            if (keep)
                _poses[(frame, phases, hidden)] = batches;
        }
        return batches;
    }

    /// <summary>
    /// Tests bit MeshGroup of the mask; e.g. MeshGroup 3 with hidden 0b1000 is hidden.
    /// </summary>
    static bool Hidden(Polygon polygon, uint hidden) => (hidden >> polygon.MeshGroup & 1) != 0;

    TextureImage? PictureOf(int part, int texture, ulong phases)
    {
        if (part == 0)
            for (int a = 0; a < _animated.Count; a++)
                if (_animated[a].Slot == texture)
                {
                    int width = _animated[a].Set.Frames.Count;
                    // Phases hold 16 bits per animated slot, slot a in bits 16a to 16a+15, taken
                    // modulo the frame count; e.g. phases 0x0005_0002 with 3-frame sets gives slot
                    // 0 frame 2 and slot 1 frame 5 % 3 = 2.
                    int t = (int)(phases >> 16 * a & 0xFFFF) % width;

                    TextureImage image;
                    if (!_animationImages.TryGetValue((a, t), out image))
                        image = _animationImages[(a, t)] = AnimationImage(_animated[a].Set, t);

                    return image;
                }

        return _textures[part][texture];
    }

    internal static TextureImage AnimationImage(AnimatedTextureSet set, int frame)
    {
        byte[] rgba = new byte[set.Width * set.Height * 4];
        byte[] pixels = set.Frames[frame];
        for (int p = 0; p < pixels.Length; p++)
            Rgb565.Write(set.Shades[7_936 + pixels[p]], pixels[p] == 0 ? (byte)0 : (byte)255, rgba, p * 4);

        return new(set.Width, set.Height, rgba);
    }

    List<MeshBatch> BuildPose(int frame, ulong phases, uint hidden)
    {
        List<MeshBatch> batches = [];
        for (int p = 0; p < _model.Parts.Count; p++)
        {
            ModelPart part = _model.Parts[p];
            IReadOnlyList<ModelVertex>? vertices = VerticesOf(part, frame);
            if (vertices is null || part.Levels.Count == 0)
                continue;

            // Polygons sharing a texture and the same masked/translucent bits go into one
            // vertex/index list, so each pair yields exactly one batch.
            Dictionary<(int Texture, PolygonStyle Style), (List<float> Vertices, List<int> Indices)> soup = new();
            DetailLevel level = part.Levels[0];
            foreach (Polygon polygon in level.Polygons)
            {
                // Skips polygons with fewer than three corners, hidden groups, and textures that
                // are out of range or failed to convert.
                if (polygon.CornerCount < 3 || Hidden(polygon, hidden) || polygon.Texture >= _textures[p].Length || _textures[p][polygon.Texture] is null)
                    continue;

                var key = (polygon.Texture, polygon.Style & (PolygonStyle.Masked | PolygonStyle.Translucent));
                if (!soup.TryGetValue(key, out var target))
                    target = soup[key] = ([], []);

                AddFan(level, polygon, vertices, _textures[p][polygon.Texture]!, target);
            }

            foreach ((var key, var target) in soup)
            {
                var (texture, style) = key;
                var (geometry, indices) = target;
                MeshStyle ms = (style.HasFlag(PolygonStyle.Masked) ? MeshStyle.Transparency : 0) | (style.HasFlag(PolygonStyle.Translucent) ? MeshStyle.Translucency : 0);
                // The picture is resolved through PictureOf, so part 0's animated slots get the
                // current animation frame instead of the static texture.
                batches.Add(new([.. geometry], [.. indices], PictureOf(p, texture, phases), null, ms));
            }
        }
        return batches;
    }

    public IReadOnlyList<MeshSprite> Sprites(int frame, ulong phases = 0, uint hidden = 0, bool apart = false)
    {
        if (_animated.Count == 0)
            phases = 0;
        // Separating the widest sprite only happens for tree or floating models; otherwise all
        // sprites stay in the list.
        apart &= _tree || _floats;
        IReadOnlyList<MeshSprite>? sprites;
        if (!_sprites.TryGetValue((frame, phases, hidden, apart), out sprites))
        {
            sprites = BuildSprites(frame, phases, hidden, apart);
            // Unlike Pose, every sprite list is cached.
            _sprites[(frame, phases, hidden, apart)] = sprites;
        }
        return sprites;
    }

    /// <summary>
    /// Crown anchors the sprite at the frame's vertex only for trees; otherwise its position stays
    /// at zero.
    /// </summary>
    public MeshSprite? Crown(int frame, ulong phases = 0) => FirstWidest(frame, phases, 0, _tree);

    public MeshSprite? Floated(int frame, ulong phases = 0, uint hidden = 0)
    {
        if (!_floats || _tree)
            return null;

        return FirstWidest(frame, phases, hidden, true);
    }

    MeshSprite? FirstWidest(int frame, ulong phases, uint hidden, bool atVertex)
    {
        // A negative _widest[0] also covers part 0 having no levels, so Levels[0] below is safe to
        // read.
        if (_model.Parts.Count == 0 || _widest[0] < 0)
            return null;

        IReadOnlyList<ModelVertex>? v = VerticesOf(_model.Parts[0], frame);
        if (v is null)
            return null;

        DetailLevel level = _model.Parts[0].Levels[0];
        Polygon polygon = level.Polygons[_widest[0]];
        PolygonCorner corner = level.Corners[polygon.FirstCorner];
        if (Hidden(polygon, hidden) || polygon.Texture >= _textures[0].Length || _textures[0][polygon.Texture] is null)
            return null;
        if (PictureOf(0, polygon.Texture, _animated.Count == 0 ? 0 : phases) is not {} image)
            return null;
        ModelVertex vertex = default;
        if (atVertex)
        {
            if (corner.Vertex < 0 || corner.Vertex >= v.Count)
                return null;
            vertex = v[(int)corner.Vertex];
        }
        // The y-lock flag is set only when the sprite sits at its vertex and the model is not a
        // tree.
        return new(vertex.X, vertex.Y, vertex.Z, corner.U, corner.V, image, atVertex && !_tree && _yLocked);
    }

    static int Widest(DetailLevel level)
    {
        int winner = -1;
        int x = 0;
        for (int p = 0; p < level.Polygons.Count; p++)
            if (level.Polygons[p].IsSprite && level.Corners[level.Polygons[p].FirstCorner].U > x)
            {
                x = level.Corners[level.Polygons[p].FirstCorner].U;
                winner = p;
            }
        return winner;
    }

    List<MeshSprite> BuildSprites(int frame, ulong phases, uint hidden, bool apart)
    {
        List<MeshSprite> batches = [];
        for (int p = 0; p < _model.Parts.Count; p++)
        {
            ModelPart part = _model.Parts[p];
            IReadOnlyList<ModelVertex>? vertices = VerticesOf(part, frame);
            if (vertices is null || part.Levels.Count == 0)
                continue;

            DetailLevel level = part.Levels[0];
            for (int n = 0; n < level.Polygons.Count; n++)
            {
                Polygon polygon = level.Polygons[n];
                if (!polygon.IsSprite)
                    continue;
                // Skips the sprite that Crown or Floated draws: the widest of every part for
                // trees, otherwise only part 0's.
                if (apart && n == _widest[p] && (_tree || p == 0))
                    continue;
                if (Hidden(polygon, hidden) || polygon.Texture >= _textures[p].Length || _textures[p][polygon.Texture] is null)
                    continue;
                if (PictureOf(p, polygon.Texture, phases) is not {} image)
                    continue;
                PolygonCorner corner = level.Corners[polygon.FirstCorner];
                if (corner.Vertex < 0 || corner.Vertex >= vertices.Count)
                    continue;
                ModelVertex v = vertices[(int)corner.Vertex];
                batches.Add(new(v.X, v.Y, v.Z, corner.U, corner.V, image, p == 0 && _yLocked));
            }
        }
        return batches;
    }

    static IReadOnlyList<ModelVertex>? VerticesOf(ModelPart part, int frame)
    {
        // Clamps into range, then walks back to the latest frame that has vertices; e.g. frame 10
        // of 4 frames starts at 3, and an empty frame list gives -1, so the loop does not run and
        // null is returned.
        frame = Math.Min(Math.Max(frame, 0), part.Frames.Count - 1);
        for (int f = frame; f >= 0; f--)
        {
            IReadOnlyList<ModelVertex>? v = part.Frames[f].Vertices;
            if (v is not null)
                return v;
        }
        return null;
    }

    static void AddFan(DetailLevel level, Polygon polygon, IReadOnlyList<ModelVertex> vertices, TextureImage image, (List<float> Vertices, List<int> Indices) target)
    {
        // Each vertex takes 8 floats: position, UV normalised by image size, then the constants 1,
        // 0, 0.
        int baseIndex = target.Vertices.Count / 8;
        for (int c = 0; c < polygon.CornerCount; c++)
        {
            PolygonCorner corner = level.Corners[polygon.FirstCorner + c];
            // A corner with an out-of-range vertex ends the polygon before any triangles are
            // added, though earlier corners' floats stay in the list.
            if (corner.Vertex < 0 || corner.Vertex >= vertices.Count)
                return;
            ModelVertex v = vertices[(int)corner.Vertex];
            int i = target.Vertices.Count;
            CollectionsMarshal.SetCount(target.Vertices, i + 8);
            var xy = CollectionsMarshal.AsSpan(target.Vertices)[i..];
            xy[0] = v.X;
            xy[1] = v.Y;
            xy[2] = v.Z;
            xy[3] = (float)corner.U / image.Width;
            xy[4] = (float)corner.V / image.Height;
            xy[5] = 1;
            xy[6] = 0;
            xy[7] = 0;
        }
        // Fans from the first corner: a quad gives (0,1,2) and (0,2,3), a pentagon three
        // triangles.
        for (int d = 1; d + 1 < polygon.CornerCount; d++)
        {
            target.Indices.Add(baseIndex);
            target.Indices.Add(baseIndex + d);
            target.Indices.Add(baseIndex + d + 1);
        }
    }

    static TextureImage ToImage(ModelTexture texture, ModelPalette palette, IReadOnlyList<byte>? colours = null)
    {
        // Costume colours, when given, replace the palette's colour bytes but not its kind or
        // shade table.
        var colors = colours ?? palette.Colors;
        byte[] rgba = new byte[texture.Width * texture.Height * 4];
        for (int i = 0; i < texture.Pixels.Count; i++)
        {
            byte px = texture.Pixels[i];
            byte alpha = px == 0 ? (byte)0 : (byte)255;
            // Rgb24 reads three colour bytes per index, Shared writes alpha only and leaves colour
            // zero, and any other kind reads the shade table.
            switch (palette.Kind)
            {
                case ModelPaletteKind.Rgb24:
                    rgba[i * 4] = colors[px * 3];
                    rgba[i * 4 + 1] = colors[px * 3 + 1];
                    rgba[i * 4 + 2] = colors[px * 3 + 2];
                    rgba[i * 4 + 3] = alpha;
                    break;

                case ModelPaletteKind.Shared:
                    rgba[i * 4 + 3] = alpha;
                    break;

                default:
                    Rgb565.Write(palette.Shades[7_936 + px], alpha, rgba, i * 4);
                    break;
            }
        }
        return new(texture.Width, texture.Height, rgba);
    }
}
