namespace QUAVIRA.Runner.Walk;

/// <summary>One region's drawable content in a window's imap, in the view's display order: its
/// bounds, its text and whether it is pressed.</summary>
public sealed record OverlayElement(int Left, int Top, int Right, int Bottom, string Text, bool Pressed)
{
    /// <summary>The command the region runs; empty for none.</summary>
    public string Command { get; init; } = "";

    /// <summary>The command's argument.</summary>
    public int Argument { get; init; }

    /// <summary>The kind of region; empty where unknown.</summary>
    public string Kind { get; init; } = "";

    /// <summary>Whether the region is selected.</summary>
    public bool Selected { get; init; }

    /// <summary>The region's variant, or -1 for none.</summary>
    public int Variant { get; init; } = -1;
}
