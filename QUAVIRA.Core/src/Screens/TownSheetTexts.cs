namespace QUAVIRA.Core.Screens;

/// <summary>The lines of a town's sheet that the game takes off its strings.</summary>
public sealed record TownSheetTexts(string RenameTitle, string Bound, string Question,
    string GoldHandedOn)
{
    /// <summary>The word said when nothing can be taken, the pack being full.</summary>
    public string FullPack { get; init; } = "No room in the pack.";
}
