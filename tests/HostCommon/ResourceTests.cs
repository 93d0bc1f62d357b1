using QUAVIRA.Host.Common;
using QUAVIRA.Host.Common.Ui;
using QUAVIRA.Runner.Assets;
using QUAVIRA.Runner.Walk;
using Xunit;

namespace QUAVIRA.Tests.HostCommon;

public sealed class ResourceTests
{
    [Fact]
    public void The_shipped_skin_and_font_set_load_and_every_font_and_picture_the_skin_names_is_there()
    {
        Skin skin = Skin.Classic;
        FontSet fonts = FontSet.Default;

        // Each of the skin's fonts reads in a face of the set, and each rule's picture is one of the skin's.
        Assert.NotEmpty(skin.Fonts);
        Assert.All(skin.Fonts.Keys, key => Assert.NotNull(fonts.Of(key)));
        Assert.All(skin.Screens.Values.SelectMany(s => s.Elements).Where(r => r.Up.Length > 0),
            rule => Assert.Contains(rule.Up, skin.Pictures.Keys));
        Assert.Contains(skin.Tooltip!.Font, skin.Fonts.Keys);
    }

    /// <summary>The game files a test hands out: its own bytes by name.</summary>
    sealed class Files(Dictionary<string, byte[]> bytes) : IGameFiles
    {
        public bool Exists(string path) => bytes.ContainsKey(path);
        public byte[] Read(string path) => bytes[path];
    }

    /// <summary>A one-plane font file of 128 glyphs, each a solid block 5 wide and 7 tall.</summary>
    static byte[] Font()
    {
        var w = new BinaryWriter(new MemoryStream());
        w.Write((short)0); w.Write((short)7);       // the height
        w.Write((ushort)0); w.Write((short)0);      // one plane
        w.Write((short)1); w.Write((short)0);       // the spacing
        w.Write((short)(2 + 5 * 7));                // each glyph's bytes
        for (int glyph = 0; glyph < 128; glyph++)
        {
            w.Write((short)5);
            w.Write(Enumerable.Repeat((byte)1, 5 * 7).ToArray());
        }
        return ((MemoryStream)w.BaseStream).ToArray();
    }

    [Fact]
    public void The_classic_skin_paints_the_walks_dialog_lines_in_the_dialog_window()
    {
        var assets = new InterfaceAssets(new Files(new() { ["D6FNT57.FNT"] = Font() }));
        var painter = new SkinPainter(new SkinPictures(Skin.Classic, assets) { Report = false });
        var picture = new Framebuffer(640, 480);

        painter.World(new WalkOverlay(["The door is locked."], []), new FramebufferCanvas(picture), 1, null);

        // The newest line lies on the window's bottom row, 428 to 442, from x 116, and nothing over the view above 374.
        bool Lit(int x, int y) => picture.Rgba[(y * 640 + x) * 4] != 0;
        Assert.Contains(Enumerable.Range(428, 14), y => Enumerable.Range(116, 408).Any(x => Lit(x, y)));
        Assert.DoesNotContain(Enumerable.Range(0, 374), y => Enumerable.Range(0, 640).Any(x => Lit(x, y)));
    }
}
