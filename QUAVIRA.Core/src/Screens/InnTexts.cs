namespace QUAVIRA.Core.Screens;

/// <summary>
/// The four inn lines (rows 2777-2779 and 2787).
/// </summary>
public sealed record InnTexts(string PartyAway, string RevertWarning, string RevertQuestion, string AtTheMorgue)
{
    public static InnTexts From(System.Func<int, string> text)
    {
        // The fourth row is not contiguous with the first three.
        return new(text(2777), text(2778), text(2779), text(2787));
    }
}
