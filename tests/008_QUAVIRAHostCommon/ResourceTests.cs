using QUAVIRA.Host.Common.Ui;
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
}
