namespace QUAVIRA.Host.Common.Ui;

/// <param name="As">What this counts for: a screen does not do the same thing at all.</param>
internal sealed record DrawnElement(
    string Screen,
    string Command,
    int Argument,
    string Kind,
    int Left,
    int Top,
    int Right,
    int Bottom,
    DrawnAs As,
    string Detail)
{
    /// <summary>True for the countings of nothing: instructions, empty lettering.</summary>
    public bool IsGap => As is DrawnAs.Plain or DrawnAs.Blank
        or DrawnAs.PictureMissing;

    /// <summary>The files that would be shown instead, separated
    /// with ';' - empty when nothing would replace the box's own drawing.</summary>
    public string Files { get; init; } = "";
}
