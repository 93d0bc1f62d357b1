namespace QUAVIRA.Core.Screens;

/// <summary>A bitmap whose pixels are indices into a palette: Width and Height, and the
/// pixel bytes.</summary>
public sealed record IndexedPicture
{
    public IndexedPicture(int Width, int Height, byte[] Pixels)
    {
        this.Width = Width;
        this.Height = Height;
        // The array is stored as passed, so later writes by the caller show through here.
        this.Pixels = Pixels;
    }

    public int Width { get; init; }

    public int Height { get; init; }

    /// <summary>One palette index per pixel.</summary>
    public byte[] Pixels { get; init; }
}
