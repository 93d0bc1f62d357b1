using System.Collections.Generic;
using System.Globalization;

namespace QUAVIRA.Host.Common.Ui;

/// <summary>
/// The authored look of a screen, one per screen: the background colour, the dialog regions,
/// the tiled backdrop, the per-element sprite rules, the sprite strips and the fixed boxes the
/// host paints from.
/// </summary>
internal sealed record ScreenSkin(string Background = "000000")
{
    /// <summary>Plain black and nothing else - the fallback when the bytes are absent or blank.</summary>
    public static ScreenSkin Plain { get; } = new();

    /// <summary>Every <c>Region</c> line, in file order.</summary>
    public List<Region> Regions { get; init; } = [];

    /// <summary>The tiled backdrop behind every dialog - the <c>Backdrop</c> line(s) in file order.</summary>
    public List<Placed> Backdrop { get; init; } = [];

    /// <summary>Every per-element rule - which sprite a drawn button action uses.</summary>
    public List<ElementRule> Elements { get; init; } = [];

    /// <summary>Every <c>Set</c> strip, keyed by the id it is named by.</summary>
    public Dictionary<string, List<Placed>> Sets { get; init; } = [];

    /// <summary>The member panel's own box. Null means the file gave none.</summary>
    public MemberPanelSkin? Members { get; init; }

    /// <summary>The party column.</summary>
    public PartyColumn? Party { get; init; }

    /// <summary>The dialog's own rules.</summary>
    public DialogSkin? Dialog { get; init; }

    /// <summary>Every text block.</summary>
    public List<LabelPart> Labels { get; init; } = [];

    /// <summary>Every icon sprite.</summary>
    public List<IconPart> Icons { get; init; } = [];

    /// <summary>Every <c>Image</c> line.</summary>
    public List<ImagePart> Images { get; init; } = [];

    /// <summary>
    /// These lists start empty rather than null, so callers can iterate them without a check.
    /// </summary>
    public List<LabelPart> MemberLabels { get; init; } = [];
    public List<IconPart> MemberIcons { get; init; } = [];
    public List<LabelPart> SteeredLabels { get; init; } = [];
    public List<IconPart> SteeredIcons { get; init; } = [];

    /// <summary>Portrait id that stands in for a dead member's icon.</summary>
    public string DeadPortrait { get; init; } = "";

    /// <summary>The fixed world view box.</summary>
    public BodyBox? View { get; init; }
    /// <summary>The stage for the picked creature's 3-D model.</summary>
    public BodyBox? Body { get; init; }

    /// <summary>Every <c>Models</c> line, keyed by menu slot.</summary>
    public Dictionary<string, BodyBox> Models { get; init; } = [];
    /// <summary>The hearts strip's own box.</summary>
    public LabelPart? InfoBar { get; init; }

    /// <summary>
    /// These stay null unless an initializer sets them.
    /// </summary>
    public TargetSkin? Target { get; init; }
    public TextWindowSkin? TextWindow { get; init; }
    public ItemBoxSkin? ItemBox { get; init; }
    /// <summary>The HUD's solid colour blocks, in file order.</summary>
    public List<FillPart> Fills { get; init; } = [];
    /// <summary>The window's own accent per subsystem, keyed by level.</summary>
    public Dictionary<string, DialogSkin> DialogWindows { get; init; } = [];
    /// <summary>The accent's own backdrop, keyed by level.</summary>
    public Dictionary<string, List<Placed>> DialogBackdrops { get; init; } = [];
}

/// <summary>One drawn element's mouse box and what it does. <c>Left/Top/Right/Bottom</c> is the
/// element's box; <c>Kind</c> is which sprite the skin gave.
/// </summary>
internal sealed record SkinElement(
    string Command,
    int Argument,
    string Kind,
    int Left,
    int Top,
    int Right,
    int Bottom,
    string Text,
    bool Pressed,
    bool Selected)
{
    /// <summary>
    /// Stays -1 unless an initializer sets it.
    /// </summary>
    public int Variant { get; init; } = -1;
    public (int X, int Y, int W, int H) Box => (Left, Top, Right, Bottom);
    /// <summary>
    /// Every edge is inclusive, so a point on Right or Bottom counts as inside. A box with Left
    /// equal to Right still holds that one column.
    /// </summary>
    public bool Holds((int X, int Y) at) => at.X >= Left && at.X <= Right && at.Y >= Top && at.Y <= Bottom;
    /// <summary>
    /// The corner is formatted with the invariant culture, so the key reads the same whatever the
    /// current culture is. For example, "Buy@12,40". Two elements with the same command at the same
    /// corner share one key.
    /// </summary>
    public string Key => $"{Command}@{Left.ToString(CultureInfo.InvariantCulture)},{Top.ToString(CultureInfo.InvariantCulture)}";
}
