/*
 * Keeps the tooltip delay only when it is one of the listed delays.
 */
namespace QUAVIRA.Runner.Menus;

/// <summary>The tooltips, and how long the pointer rests before they show</summary>
public sealed record InterfaceSettings
{
    public bool Tooltips { get; init; } = true;
    public int TooltipDelay { get; init; } = 500;
    internal InterfaceSettings Validated(List<string> problems)
    {
        var d = new InterfaceSettings();
        // A delay of 300 is not in the list, so the default 500 is used and the problem is noted.
        // Tooltips is left as it is.
        return this with { TooltipDelay = Delays.Contains(TooltipDelay) ? TooltipDelay : GameSettings.Replaced(problems, $"tooltip delay {TooltipDelay} is not one of {string.Join(", ", Delays)}: {d.TooltipDelay} is used", d.TooltipDelay) };
    }
    public static IReadOnlyList<int> Delays { get; } = new[] { 0, 250, 500, 1000 };
}
