namespace QUAVIRA.Host.Common.Ui;

/// <summary>The shard stat-bar pair to stamp onto the .art plates.</summary>
internal sealed record BarSkin(
    int X, int Y, string Full, string Empty, bool Ramp = false);

/// <summary>One steered member panel's plates and caption placement.</summary>
internal sealed record MemberPanelSkin(
    string Portrait,
    int PortraitX,
    int PortraitY,
    BarSkin HitPoints,
    BarSkin Mana,
    TextStyle Name,
    string SteeredEdge = "",
    SteeredBox? Steered = null);

/// <summary>Per-shard steered-panel text placement (gameimports.js:2698).</summary>
internal sealed record SteeredBox(
    int NameX, int NameY, int HitX, int ManaX, int BarY);
