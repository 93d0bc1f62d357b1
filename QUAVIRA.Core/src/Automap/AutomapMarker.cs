namespace QUAVIRA.Core.Automap;

/// <summary>A marker on a part: pixel, colour and text, with an optional text field.</summary>
public sealed record AutomapMarker(int X, int Y, int Colour, string Text)
{
    /// <summary>
    /// Raw text bytes kept beside Text; EditMarker drops them whenever it replaces the text.
    /// </summary>
    public byte[]? TextField { get; init; }
}
