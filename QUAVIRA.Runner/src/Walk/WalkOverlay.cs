using System.Collections.Generic;
using QUAVIRA.Runner.Assets;
using QUAVIRA.Runner.Screens;

namespace QUAVIRA.Runner.Walk;

/// <summary>One picture a window element data-binds to, by its name in <see cref="PanelValues.Pictures"/>.</summary>
/// <param name="Set">The picture file's name.</param>
/// <param name="Number">Its index into that file.</param>
public readonly record struct PanelPicture(string Set, int Number);

/// <summary>The values the window's panel elements show.</summary>
public sealed record PanelValues
{
    /// <summary>Text by element name; a missing name shows nothing.</summary>
    public IReadOnlyDictionary<string, string> Texts { get; init; } = new Dictionary<string, string>();

    /// <summary>The pictures each element shows, by element name, as set/number pairs.</summary>
    public IReadOnlyDictionary<string, IReadOnlyList<PanelPicture>> Pictures { get; init; } = new Dictionary<string, IReadOnlyList<PanelPicture>>();

    /// <summary>The asset each element scrolls by, by element name. A missing name scrolls nothing.</summary>
    public IReadOnlyDictionary<string, TextureImage> Images { get; init; } = new Dictionary<string, TextureImage>();

    /// <summary>The textured-model screens each element shows, by element name. A missing name shows nothing.</summary>
    public IReadOnlyDictionary<string, ScreenModel> Models { get; init; } = new Dictionary<string, ScreenModel>();

    /// <summary>No values: every element empty.</summary>
    public static PanelValues Empty { get; } = new();

    /// <summary>The element's text, or empty where the window gave it none.</summary>
    public string Text(string name) => Texts.TryGetValue(name, out string? text) ? text : "";

    /// <summary>The picture the element data-binds to, or none where it gave none of that name.</summary>
    public IReadOnlyList<PanelPicture> PicturesOf(string name) => Pictures.TryGetValue(name, out IReadOnlyList<PanelPicture>? pics) ? pics : [];
}

/// <summary>The window's shape and choices, shown instead of (or over) the map.</summary>
/// <param name="Lines">The greyscale art's cells, row by row.</param>
/// <param name="Members">The members the window declares: text, buttons, check and radio boxes, pictures, a clock, and a save-person pane, and regions that switch.</param>
/// <param name="Answers">One per window line a member sits on, in the window's data file; null where a window keeps its own lines.</param>
public sealed record WalkOverlay(
    IReadOnlyList<string> Lines,
    IReadOnlyList<MemberPanel> Members,
    IReadOnlyList<string>? Answers = null)
{
    /// <summary>The empty overlay: no lines, no members, no picture of the interface.</summary>
    public static WalkOverlay Empty { get; } = new([], []);

    /// <summary>The art's cells per line, lit in its lit colour, for art whose cells sit in separate
    /// parts of the palette; empty where every line is lit in the one colour.</summary>
    public IReadOnlyList<IReadOnlyList<(byte Part, string Line)>> LineParts { get; init; } = [];

    /// <summary>The message panels the window declares, as the lines to draw at the panel's left
    /// edge, in the panel's lit colour; empty for a window without message panels.</summary>
    public IReadOnlyList<IReadOnlyList<(byte Part, string Line)>> Messages { get; init; } = [];

    /// <summary>The view's bitmap buffer as its regions draw it, over the map while a window is up;
    /// empty by default.</summary>
    public IReadOnlyList<OverlayElement> Interface { get; init; } = [];

    /// <summary>The picture region the cursor shows as, or "" for none; "Point" by default.</summary>
    public string Pointer { get; init; } = "Point";

    /// <summary>What the panel elements show; empty where the window binds none.</summary>
    public PanelValues Values { get; init; } = PanelValues.Empty;

    /// <summary>The window the element actions name where they name none; 0 by default.</summary>
    public int DialogWindow { get; init; }
}
