using QUAVIRA.Host.Common;
using QUAVIRA.HostApi;
using QUAVIRA.Runner.Assets;
using Xunit;

namespace QUAVIRA.Tests.HostCommon;

public sealed class SceneRendererTests
{
    const int Size = 64;
    static readonly SceneMatrix Identity = new(1, 0, 0, 0, 1, 0, 0, 0, 1);
    static readonly (byte R, byte G, byte B) Red = (200, 40, 10);

    /// <summary>The game files a test hands out: its own bytes by name.</summary>
    sealed class Files(Dictionary<string, byte[]> bytes) : IGameFiles
    {
        public bool Exists(string path) => bytes.ContainsKey(path);
        public byte[] Read(string path) => bytes[path];
    }

    /// <summary>A one-part model file of version 9: one polygon, its corners each a path of its own,
    /// in one frame, textured with one pixel of colour 1 of an RGB palette; a polygon of one corner is a
    /// sprite of <paramref name="u"/> by <paramref name="v"/>.</summary>
    static byte[] Triangle((short X, short Y, short Z)[] corners, short u = 0, short v = 0)
    {
        int n = corners.Length;
        var w = new BinaryWriter(new MemoryStream());
        w.Write(0x4d44_4c20u);
        w.Write(9u);
        w.Write(0);                                 // where the part table is, patched below
        w.Write((byte)1);                           // an RGB palette
        var palette = new byte[256 * 3];
        (palette[3], palette[4], palette[5]) = Red;
        w.Write(palette);
        w.Write((ushort)1);                         // one frame
        w.Write(new byte[256 * 3 * 2]);             // no animations
        w.Write((byte)0);                           // no attachments
        w.Write((byte)1);                           // one part
        int table = (int)w.BaseStream.Position;
        w.Write(table + 4);                         // the part follows its table
        w.Write(new byte[8]);
        long texturesOffset = w.BaseStream.Position;
        w.Write(0);                                 // where the texture extras are, patched below
        w.Write(0u);
        w.Write(n);                                 // a vertex for each corner
        w.Write((uint)n);                           // the corners: vertex, U, V
        for (short c = 0; c < n; c++) { w.Write(c); w.Write(u); w.Write(v); }
        w.Write(1u);                                // one polygon: its first corner, its corners, texture 0
        w.Write((ushort)0); w.Write((byte)n); w.Write((byte)0);
        w.Write((byte)0);                           // its group: plain
        w.Write((byte)0);                           // no blend control
        w.Write((ushort)1);                         // one frame
        w.Write((uint)n);                           // paths of one vertex
        for (int c = 0; c < n; c++) w.Write((ushort)1);
        w.Write(6 * n);                             // six bytes a frame for each
        foreach (var (x, y, z) in corners) { w.Write(x); w.Write(y); w.Write(z); }
        w.Write(new byte[24]);                      // the frame's two vectors
        w.Write((byte)1);                           // one texture
        w.Write((int)w.BaseStream.Position + 4);
        w.Write(1u); w.Write(1u); w.Write((byte)1); // one pixel of colour 1
        int extras = (int)w.BaseStream.Position;
        w.Write((byte)0);                           // no texture extras
        w.Seek(8, SeekOrigin.Begin); w.Write(table);
        w.Seek((int)texturesOffset, SeekOrigin.Begin); w.Write(extras);
        return ((MemoryStream)w.BaseStream).ToArray();
    }

    [Fact]
    public unsafe void The_software_renderer_draws_a_model_and_picks_it_where_it_is_drawn()
    {
        var assets = new SceneAssets(new Files(new() { ["tri.mdl"] = Triangle([(-300, -300, 0), (300, -300, 0), (0, 300, 0)]) }));
        var renderer = new SceneRenderer(assets, ["tri.mdl"], []);
        var picture = new Framebuffer(Size, Size);
        // The triangle stands 1000 in front of a camera at the origin looking along z.
        var objects = new[]
        {
            new SceneObject(new SceneObjectId(7), SceneObjectKind.Item, 0, new SceneVec3(0, 0, 1000), Identity, 0, 0,
                true, 0, 0, SceneObjectId.None, 0, FullyLit: true),
        };
        fixed (SceneObject* drawn = objects)
        {
            var scene = new SceneFrame(0, 0, -1, new SceneCamera(default, Identity, 1), default, drawn, 1, null, 0);
            renderer.Render(in scene, picture);
        }

        Assert.Equal(ScenePick.Object(new SceneObjectId(7)), picture.PickAt(Size / 2, Size / 2));
        int middle = (Size / 2 * Size + Size / 2) * 4;
        Assert.Equal(Red, (picture.Rgba[middle], picture.Rgba[middle + 1], picture.Rgba[middle + 2]));
        // The corner is beside the triangle: nothing to pick, and the fog's colour.
        Assert.Equal(ScenePick.None, picture.PickAt(0, 0));
        Assert.Equal(0, picture.Rgba[0]);
    }

    [Fact]
    public unsafe void A_hidden_object_is_not_drawn()
    {
        var assets = new SceneAssets(new Files(new() { ["tri.mdl"] = Triangle([(-300, -300, 0), (300, -300, 0), (0, 300, 0)]) }));
        var picture = new Framebuffer(Size, Size);
        var objects = new[]
        {
            new SceneObject(new SceneObjectId(7), SceneObjectKind.Item, 0, new SceneVec3(0, 0, 1000), Identity, 0, 0,
                false, 0, 0, SceneObjectId.None, 0, FullyLit: true),
        };
        fixed (SceneObject* drawn = objects)
        {
            var scene = new SceneFrame(0, 0, -1, new SceneCamera(default, Identity, 1), default, drawn, 1, null, 0);
            new SceneRenderer(assets, ["tri.mdl"], []).Render(in scene, picture);
        }

        Assert.Equal(ScenePick.None, picture.PickAt(Size / 2, Size / 2));
    }

    [Fact]
    public unsafe void The_software_renderer_draws_a_model_s_sprite_where_it_stands_shaded_by_its_light_and_picks_it()
    {
        // A sprite 500 across stands 500 to the right of its object, which is turned about and 1000 in front of the camera.
        var assets = new SceneAssets(new Files(new() { ["sprite.mdl"] = Triangle([(500, 0, 0)], 500, 500) }));
        var picture = new Framebuffer(Size, Size);
        var objects = new[]
        {
            new SceneObject(new SceneObjectId(7), SceneObjectKind.Creature, 0, new SceneVec3(0, 0, 1000),
                new SceneMatrix(-1, 0, 0, 0, 1, 0, 0, 0, -1), 0, 0, true, Light: 15, 0, SceneObjectId.None, 0),
        };
        fixed (SceneObject* drawn = objects)
        {
            var scene = new SceneFrame(0, 0, -1, new SceneCamera(default, Identity, 1), default, drawn, 1, null, 0);
            new SceneRenderer(assets, ["sprite.mdl"], []).Render(in scene, picture);
        }

        // The focal length is 16, so the sprite stands 8 pixels left of the middle, 8 across.
        int left = Size / 2 - 8, right = Size / 2 + 8;
        Assert.Equal(ScenePick.Object(new SceneObjectId(7)), picture.PickAt(left, Size / 2));
        Assert.Equal(ScenePick.None, picture.PickAt(right, Size / 2));
        // Light 15 shades it to 16/32 of its colour.
        int at = (Size / 2 * Size + left) * 4;
        Assert.Equal((Red.R / 2, Red.G / 2, Red.B / 2), ((int)picture.Rgba[at], (int)picture.Rgba[at + 1], (int)picture.Rgba[at + 2]));
    }
}
