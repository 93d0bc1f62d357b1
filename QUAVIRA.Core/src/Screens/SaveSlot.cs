namespace QUAVIRA.Core.Screens;

/// <summary>
///     A save slot as the browser shows it: its description, when it was
///     saved, each member's class line and name, and the member picture
///     (empty when there is none to show).
/// </summary>
public sealed record SaveSlot(
    string Description,
    string Date,
    IReadOnlyList<(string Row, string Name)> Members)
{
    /// <summary>The slot's member picture; empty when there is none.</summary>
    public IReadOnlyList<ushort> Picture { get; init; } = [];
}
