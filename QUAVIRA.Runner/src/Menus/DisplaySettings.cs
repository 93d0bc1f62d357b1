namespace QUAVIRA.Runner.Menus;

/// <summary>
/// The Display submenu's choices.
/// </summary>
public sealed record DisplaySettings
{
    /// <summary>
    /// The game's content width.
    /// </summary>
    public int Width { get; init; } = 1280;

    /// <summary>
    /// The game's content height.
    /// </summary>
    public int Height { get; init; } = 720;

    /// <summary>
    /// Whether the game shows fullscreen.
    /// </summary>
    public bool Fullscreen { get; init; }

    /// <summary>
    /// Whether drawing waits for the screen's refresh.
    /// </summary>
    public bool Vsync { get; init; } = true;

    /// <summary>
    /// The anti-aliasing sample count.
    /// </summary>
    public int Msaa { get; init; } = 4;

    /// <summary>
    /// The required graphics driver, empty when any driver will do.
    /// </summary>
    public string GpuDriver { get; init; } = "";

    /// <summary>
    /// The picture renderer backend.
    /// </summary>
    public string Renderer { get; init; } = "gpu";

    /// <summary>
    /// The power applied to the picture's colours.
    /// </summary>
    public float Gamma { get; init; } = 1f;

    /// <summary>
    /// How the game scales its interface.
    /// </summary>
    public string UiScaling { get; init; } = "sharp";

    /// <summary>
    /// Whether the town's side band shows its frame or repeats the view.
    /// </summary>
    public string TownView { get; init; } = "edges";

    /// <summary>
    /// What the side bands show outside the scene: blurred view or black.
    /// </summary>
    public string SideBands { get; init; } = "blurred";

    /// <summary>
    /// Which font the game draws its text with.
    /// </summary>
    public string Text { get; init; } = "hd";

    /// <summary>
    /// The original or the enhanced interface.
    /// </summary>
    public string InterfaceLook { get; init; } = "enhanced";

    /// <summary>
    /// The enhanced interface's component choices.
    /// </summary>
    public IReadOnlyDictionary<string, string> EnhancedLook { get; init; } = new Dictionary<string, string>();

    /// <summary>
    /// The graphics drivers for the operating system.
    /// </summary>
    public static IReadOnlyList<string> Drivers { get; } = GpuDrivers.On(OperatingSystem.IsWindows());

    /// <summary>
    /// The picture renderer backends.
    /// </summary>
    public static IReadOnlyList<string> Renderers { get; } = ["gpu", "cpu"];

    /// <summary>
    /// How the game scales its interface.
    /// </summary>
    public static IReadOnlyList<string> UiScalings { get; } = ["sharp", "smooth", "integer", "fsr"];

    /// <summary>
    /// The anti-aliasing sample counts.
    /// </summary>
    public static IReadOnlyList<int> SampleCounts { get; } = [1, 2, 4, 8];

    /// <summary>
    /// The town view side bands: showing the town's frame or repeating the view.
    /// </summary>
    public static IReadOnlyList<string> TownViews { get; } = ["edges", "original"];

    /// <summary>
    /// What the side bands show outside the scene: the blurred view or black.
    /// </summary>
    public static IReadOnlyList<string> SideBandFills { get; } = ["blurred", "black"];

    /// <summary>
    /// The interface text's fonts: the new one's two versions and the original one.
    /// </summary>
    public static IReadOnlyList<string> Texts { get; } = ["hd", "hdOriginal", "original"];

    /// <summary>
    /// This choice with problems replaced by default values.
    /// </summary>
    /// <param name="problems">The problems found.</param>
    /// <returns>The usable choice.</returns>
    internal DisplaySettings Validated(List<string> problems)
    {
        // Replacement values come from a fresh instance, so they always follow the property
        // initializers above. A changed default changes both the fallback and the text of the
        // problem.
        DisplaySettings defaults = new();
        // The with-copy keeps Fullscreen and Vsync as they are, since every bool value is valid.
        // Width and Height are checked on their own, so any pair in range passes, such as 7680 by
        // 240. For example, a width of 100 becomes 1280. A NaN gamma fails both comparisons and
        // becomes 1. A null GpuDriver is treated as empty before the list check. "xbrz" is turned
        // into the default before OneOf, so it becomes "sharp" without a problem being noted from
        // that check. The initializers run top to bottom, so problems are added in this field
        // order.
        DisplaySettings result = this with
        {
            Width = GameSettings.Within(Width, 320, 7680, defaults.Width, "display width", problems),
            Height = GameSettings.Within(Height, 240, 4320, defaults.Height, "display height", problems),
            Msaa = SampleCounts.Contains(Msaa)
                ? Msaa
                : GameSettings.Replaced(problems, $"msaa {Msaa} is not one of 1, 2, 4, 8: {defaults.Msaa} is used", defaults.Msaa),
            GpuDriver = GameSettings.OneOf(GpuDriver ?? "", Drivers, defaults.GpuDriver, "gpu driver", problems),
            Renderer = GameSettings.OneOf(Renderer, Renderers, defaults.Renderer, "renderer", problems),
            Gamma = Gamma is >= 0.5f and <= 3f ? Gamma : GameSettings.Replaced(problems, $"gamma {Gamma} is not in 0.5 to 3: {defaults.Gamma} is used", defaults.Gamma),
            UiScaling = GameSettings.OneOf(UiScaling == "xbrz" ? defaults.UiScaling : UiScaling, UiScalings, defaults.UiScaling, "interface scaling", problems),
            TownView = GameSettings.OneOf(TownView, TownViews, defaults.TownView, "town view", problems),
            SideBands = GameSettings.OneOf(SideBands, SideBandFills, defaults.SideBands, "side bands", problems),
            Text = GameSettings.OneOf(Text, Texts, defaults.Text, "interface text", problems),
            InterfaceLook = GameSettings.OneOf(InterfaceLook, InterfaceLooks.Looks, defaults.InterfaceLook, "interface look", problems),
            EnhancedLook = InterfaceLooks.ValidatedChoices(EnhancedLook, problems)
        };
        return result;
    }
}
