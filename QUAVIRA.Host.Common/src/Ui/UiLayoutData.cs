using System.Collections.Generic;

namespace QUAVIRA.Host.Common.Ui;

/// <summary>
/// A source picture: a file path plus the rectangular part of it to use.
/// </summary>
internal sealed record PictureSource
{
    /// <summary>
    /// Create a source picture.
    /// </summary>
    /// <param name="File">The file path to load from.</param>
    /// <param name="Image">The name of the picture.</param>
    /// <param name="Mask">
    /// The transparency mask colour as six hexadecimal digits, e.g. <c>"FFFF00"</c> for
    /// yellow, or an empty string for none.
    /// </param>
    /// <param name="X">The left edge of the part of the file to use.</param>
    /// <param name="Y">The top edge of the part of the file to use.</param>
    /// <param name="Width">The width of the part to use.</param>
    /// <param name="Height">The height of the part to use.</param>
    /// <param name="Pointer">Whether this picture draws the mouse pointer.</param>
    /// <param name="Movie">Whether this picture is an animation.</param>
    public PictureSource(
        string File = "",
        string Image = "",
        string Mask = "",
        int X = 0,
        int Y = 0,
        int Width = 0,
        int Height = 0,
        bool Pointer = false,
        bool Movie = false
    )
    {
        // Each parameter has the same name as its property, so the this. prefix is what makes
        // these assignments reach the properties; without it each line would assign the parameter
        // to itself and the property would keep its default. System.Text.Json matches constructor
        // parameters to properties by name, so a parameter can't be renamed alone, and a field
        // missing from the JSON takes the default shown in the signature.
        this.File = File;
        this.Image = Image;
        // Mask is stored unchecked. It is parsed only when MaskColour is read, so a value that
        // isn't hexadecimal throws FormatException there rather than here. For example, "FFFF00"
        // reads as 16776960, and an empty Mask gives null.
        this.Mask = Mask;
        // The crop values are stored without range checks, so negative values, or an area reaching
        // past the file's edges, pass through to whatever reads them.
        this.X = X;
        this.Y = Y;
        this.Width = Width;
        this.Height = Height;
        this.Pointer = Pointer;
        // Folder, MaskFile, MaskValues, CellsFallback and Bottom aren't constructor parameters.
        // They keep their initialisers unless set through their init accessors. Folder is never
        // read from JSON.
        this.Movie = Movie;
    }

    /// <summary>The file path to load from.</summary>
    public string File { get; init; }

    /// <summary>The name of the picture.</summary>
    public string Image { get; init; }

    /// <summary>The transparency mask colour as six hexadecimal digits, e.g. <c>"FFFF00"</c>, or empty.</summary>
    public string Mask { get; init; }

    /// <summary>The left edge of the part of the file to use.</summary>
    public int X { get; init; }

    /// <summary>The top edge of the part of the file to use.</summary>
    public int Y { get; init; }

    /// <summary>The width of the part to use.</summary>
    public int Width { get; init; }

    /// <summary>The height of the part to use.</summary>
    public int Height { get; init; }

    /// <summary>Whether this picture draws the mouse pointer.</summary>
    public bool Pointer { get; init; }

    /// <summary>Whether this picture is an animation.</summary>
    public bool Movie { get; init; }

    /// <summary>
    /// The folder that <see cref="File"/> is relative to; not read from or written to JSON,
    /// hence <c>[JsonIgnore]</c>.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string Folder { get; init; } = "";

    /// <summary>An optional transparency-mask file.</summary>
    public string MaskFile { get; init; } = "";

    /// <summary>
    /// Mask values; empty when unused.
    /// </summary>
    public List<int> MaskValues { get; init; } = [];

    /// <summary>A fallback description of the picture.</summary>
    public string CellsFallback { get; init; } = "";

    /// <summary>Whether this picture is drawn on the bottom screen; top by default.</summary>
    public bool Bottom { get; init; }

    /// <summary>
    /// The <see cref="Mask"/> text parsed as hexadecimal — <c>FFFF00</c> is yellow — or
    /// <see langword="null"/> when <see cref="Mask"/> is empty.
    /// </summary>
    public int? MaskColour =>
        this.Mask.Length == 0
            ? null
            : int.Parse(this.Mask, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture);
}

/// <summary>
/// A <c>.fnt</c> file, plus optionally the <c>.pal</c> that goes with it.
/// </summary>
/// <param name="File">Path to the <c>.fnt</c> file.</param>
/// <param name="Palette">Path to the <c>.pal</c> file; empty when unused.</param>
internal sealed record FontSource(string File, string Palette = "");

/// <summary>
/// The rectangular area of the screen that a screen draws into, and where it sits within it.
/// </summary>
/// <param name="X">The left edge of the region, in screen pixels.</param>
/// <param name="Y">The top edge of the region, in screen pixels.</param>
/// <param name="Width">The width of the region in pixels.</param>
/// <param name="Height">The height of the region in pixels.</param>
/// <param name="Anchor">Where the layout sits within the region.</param>
internal sealed record Region(int X, int Y, int Width, int Height, Anchor Anchor);

/// <summary>
/// The colours and font for the targeting display.
/// </summary>
/// <param name="Text">The font to draw the target’s text with.</param>
/// <param name="Shadow">
/// The six-hex-digit shadow colour, or empty for no shadow.
/// </param>
/// <param name="Edge">The six-hex-digit colour of the gauge frame.</param>
/// <param name="Low">The six-hex-digit colour across the low third of the gauge.</param>
/// <param name="Middle">The six-hex-digit colour across the middle third of the gauge.</param>
/// <param name="High">The six-hex-digit colour across the high third of the gauge.</param>
internal sealed record TargetSkin(
    TextStyle Text,
    string Shadow = "",
    string Edge = "000000",
    string Low = "C02020",
    string Middle = "C0B020",
    string High = "20B020"
);

/// <summary>
/// A picture somewhere on a screen, as the screen itself laid it out.
/// </summary>
/// <param name="Picture">The picture name.</param>
/// <param name="X">The left edge, in screen pixels.</param>
/// <param name="Y">The top edge, in screen pixels.</param>
/// <param name="Frame">Whether the picture contains its own frame.</param>
internal sealed record Placed(string Picture, int X, int Y, bool Frame = false);
