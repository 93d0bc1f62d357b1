using QUAVIRA.Content;
using QUAVIRA.Content.Navigation;
using QUAVIRA.Content.Terrain;
using QUAVIRA.Content.Triggers;
using QUAVIRA.Runner.Assets;
using Xunit;

namespace QUAVIRA.Tests.Runner;

/// <summary>The level's tables a walk loads, each read off a small file written here.</summary>
public class WalkTableTests
{
    /// <summary>A record table: its count in a header slot of one record's size, then the records.</summary>
    private static byte[] Table(int recordSize, params Action<BinaryWriter>[] records)
    {
        var stream = new MemoryStream();
        var w = new BinaryWriter(stream);
        w.Write(records.Length);
        w.Write(new byte[recordSize - 4]);
        foreach (var record in records) record(w);
        return stream.ToArray();
    }

    [Fact]
    public void Walk_bound_areas_read_their_box_and_watch_and_a_cut_file_fails()
    {
        var file = Table(40, w =>
        {
            w.Write((short)3); w.Write((short)7);
            w.Write((byte)1); w.Write((byte)0x21); w.Write((byte)2); w.Write((byte)BoundAreaActors.SingleObject);
            foreach (var f in new[] { -8f, 0f, 8f, 64f, 128f, 256f }) w.Write(f);
            w.Write(-1); w.Write(200017);
        });

        var area = BoundAreaTable.Parse(file)[1];

        Assert.Equal((3, 7, 1, 0x21, 2), (area.State, area.Trigger, area.Enabled, area.HandledMask, area.OneShot));
        Assert.Equal(BoundAreaActors.SingleObject, area.Actors);
        Assert.Equal(new System.Numerics.Vector3(-8, 0, 8), area.Min);
        Assert.Equal(new System.Numerics.Vector3(64, 128, 256), area.Max);
        Assert.Equal((-1, 200017), (area.Bsp, area.ObjectId));
        Assert.Throws<ContentFormatException>(() => BoundAreaTable.Parse(file.AsMemory(0, file.Length - 1)));
    }

    [Fact]
    public void Walk_nav_links_read_each_side_in_file_order()
    {
        var file = Table(8,
            w => { w.Write((short)-1); w.Write((short)12); w.Write((short)3); w.Write((short)5); },
            w => { w.Write((short)2); w.Write((short)1); w.Write((short)4); w.Write((short)9); });

        var links = NavLinkTable.Parse(file).Records;

        Assert.Equal([(-1, 12, 3, 5), (2, 1, 4, 9)],
            links.Select(l => ((int)l.BspA, (int)l.NavPointA, (int)l.BspB, (int)l.NavPointB)));
    }

    [Fact]
    public void Walk_terrain_leaves_untextured_tiles_out_and_cuts_along_the_wall_flags_diagonal()
    {
        // Tile 0 is textured and its wall flags (bit 2) cut it from top left to bottom right; tile
        // 1 names texture 0 and is a hole.
        var names = Enumerable.Repeat("XXXX", 1024).ToArray();
        names[1] = "gggg";
        var map = new TerrainMap(2, 1, ReadOnlyMemory<byte>.Empty, names,
        [
            new TerrainTile(1, 100, new TriangleLight(31, 0, 0), new TriangleLight(0, 0, 0), 0, 2, 0, 0),
            new TerrainTile(0, 300, default, default, 0, 0, 0, 0),
        ]);

        var batches = new TerrainMesh(map, null!, 0).Chunk(0, 0);

        var batch = Assert.Single(batches);
        Assert.Equal(6, batch.Indices.Length);
        float[] v = batch.Vertices;
        int s = MeshBatch.Stride;
        // The first triangle: top left at its own height, top right at the next tile's, then the
        // bottom right, which on the last row keeps the tile's own height.
        Assert.Equal(new[] { 0f, 100f, 0f }, v[0..3]);
        Assert.Equal(new[] { 1024f, 300f, 0f }, v[s..(s + 3)]);
        Assert.Equal(new[] { 1024f, 100f, 1024f }, v[(2 * s)..(2 * s + 3)]);
        // Light 31 is the brightest row's middle; light 0 the darkest's.
        Assert.Equal((0.984375f, 0.015625f), (v[5], v[s + 5]));
    }
}
