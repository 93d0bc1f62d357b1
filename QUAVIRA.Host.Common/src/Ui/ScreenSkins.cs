namespace QUAVIRA.Host.Common.Ui;

/// <summary>Pure helpers over a <see cref="ScreenSkin"/>.</summary>
internal static class ScreenSkins
{
    /// <summary>First <see cref="ElementRule"/> in <paramref name="skin"/> that matches the (command, argument, kind) of a UI source, or <c>null</c> when none
    /// matches, i.e. nothing is drawn. <paramref name="set"/>/<paramref name="variant"/>: optional selectors.</summary>
    public static ElementRule? Rule(this ScreenSkin skin, string command, int argument, string kind, int set = -1, int variant = -1)
        => skin.Elements.FirstOrDefault(r => r.Matches(command, argument, kind, set, variant));

    /// <summary>A copy of <paramref name="under"/> with <paramref name="more"/>'s content overriding or augmenting it: models and slot sets merge key by key,
    /// <paramref name="more"/>'s element rules come first, the part lists are concatenated, regions and the dead portrait are taken from <paramref name="more"/>
    /// when non-empty (an empty one inherits), dialog entries merge by key with <paramref name="more"/> winning, and the per-category skins replace
    /// <paramref name="under"/>'s when set. Everything else is taken from <paramref name="under"/>.</summary>
    public static ScreenSkin Extend(this ScreenSkin under, ScreenSkin more)
    {
        // The merge goes into a copy, so under.Models is never changed. A key present in both
        // takes more's box.
        var models = new Dictionary<string, BodyBox>(under.Models);
        foreach ((string key, BodyBox box) in more.Models)
            models[key] = box;

        // Only the dictionary is copied here, not the lists it holds.
        var sets = new Dictionary<string, List<Placed>>(under.Sets);
        foreach ((string set, List<Placed> imagesMore) in more.Sets)
        {
            // A key only in under keeps its very list object, shared with under, while a key in
            // more gets a fresh list with under's images first. For example, under "a" = [p1] and
            // more "a" = [p2] give "a" = [p1, p2].
            var imagesUnder = sets.TryGetValue(set, out List<Placed>? u) ? u : [];
            sets[set] = [.. imagesUnder, .. imagesMore]; // the newer item appended at the end
        }

        // In the dialog merges, GroupBy keeps each key's first-seen order and Last() takes more's
        // value, because more's entries are enumerated after under's.
        return under with
        {
            Elements = [.. more.Elements, .. under.Elements], // the overlay's rules come first, so they win
            Backdrop = [.. under.Backdrop, .. more.Backdrop], // the overlay's backdrop sits on top of the base's
            Regions = more.Regions.Count > 0 ? more.Regions : under.Regions,
            Sets = sets,
            Labels = [.. under.Labels, .. more.Labels],
            Icons = [.. under.Icons, .. more.Icons],
            Fills = [.. under.Fills, .. more.Fills],
            Images = [.. under.Images, .. more.Images],
            DialogWindows = new[] { under.DialogWindows, more.DialogWindows }.SelectMany(d => d).GroupBy(d => d.Key).ToDictionary(g => g.Key, g => g.Last().Value),
            DialogBackdrops = new[] { under.DialogBackdrops, more.DialogBackdrops }.SelectMany(d => d).GroupBy(d => d.Key).ToDictionary(g => g.Key, g => g.Last().Value),
            MemberLabels = [.. under.MemberLabels, .. more.MemberLabels],
            MemberIcons = [.. under.MemberIcons, .. more.MemberIcons],
            SteeredLabels = [.. under.SteeredLabels, .. more.SteeredLabels],
            SteeredIcons = [.. under.SteeredIcons, .. more.SteeredIcons],
            DeadPortrait = more.DeadPortrait.Length > 0 ? more.DeadPortrait : under.DeadPortrait,
            Body = more.Body ?? under.Body,
            Models = models,
            InfoBar = more.InfoBar ?? under.InfoBar,
            Target = more.Target ?? under.Target,
            TextWindow = more.TextWindow ?? under.TextWindow,
            ItemBox = more.ItemBox ?? under.ItemBox,
            View = more.View ?? under.View,
            Members = more.Members ?? under.Members,
            Party = more.Party ?? under.Party,
            Dialog = more.Dialog ?? under.Dialog,
        };
    }
}

/// <summary>An image, given as an asset <see cref="Image"/> and a sub-rectangle (<see cref="X"/>, <see cref="Y"/>, <see cref="Width"/>, <see cref="Height"/>).
/// <see cref="OffsetY"/> and <see cref="DrawSize"/> (the size it is drawn at) are render-side extras set by initializer.</summary>
internal sealed record SkinImage(
    QUAVIRA.Runner.Assets.TextureImage Image,
    int X,
    int Y,
    int Width,
    int Height)
{
    /// <summary>
    /// This is 0 unless set by an initializer.
    /// </summary>
    public int OffsetY { get; init; }

    /// <summary>
    /// This is (0, 0) unless set, and nothing in this record falls back to Width and Height.
    /// </summary>
    public (int Width, int Height) DrawSize { get; init; }
}
