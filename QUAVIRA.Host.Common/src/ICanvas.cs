using QUAVIRA.Host.Common.Ui;
using QUAVIRA.Runner.Assets;
using QUAVIRA.Runner.Screens;

namespace QUAVIRA.Host.Common;

/// <summary>
/// What a screen, an overlay or a host's own drawing paints on: flat rectangles, the 5x7 letters,
/// pictures and laid-out text, in the canvas's own units (<see cref="Width"/> by <see cref="Height"/>),
/// each of which is <see cref="Density"/> pixels of the picture behind it. The software drawing paints a
/// <see cref="FramebufferCanvas"/>, the GPU drawing its own.
/// </summary>
internal interface ICanvas
{
    /// <summary>The canvas's width, in its units.</summary>
    int Width { get; }

    /// <summary>The canvas's height, in its units.</summary>
    int Height { get; }

    /// <summary>How many pixels of the picture one unit is across.</summary>
    float Density { get; }

    /// <summary>Everything painted so far is dropped, the whole canvas in one colour.</summary>
    void Clear((byte R, byte G, byte B) colour);

    /// <summary>A solid rectangle; the corners are inclusive, so Fill(0, 0, 9, 9) covers 10x10 units.</summary>
    void Fill(int x0, int y0, int x1, int y1, (byte R, byte G, byte B) colour);

    /// <summary>A rectangle of a colour that lets a little of what is under it show through.</summary>
    void Shade(int x, int y, int width, int height, (byte R, byte G, byte B) colour);

    /// <summary>The amount taken off every channel of what is under the rectangle (corners inclusive).</summary>
    void Subtract(int x0, int y0, int x1, int y1, (byte R, byte G, byte B) amount);

    /// <summary>What is under the rectangle darkened, <paramref name="keep"/> of it kept (corners inclusive).</summary>
    void Dim(int x0, int y0, int x1, int y1, float keep);

    /// <summary>A line of the 5x7 letters with its top-left at (x, y), a letter every six units.</summary>
    void Write(string text, int x, int y, (byte R, byte G, byte B) colour);

    /// <summary>A part of a picture (sx, sy, sw, sh in its pixels) stretched over a rectangle of the
    /// canvas, tinted.</summary>
    void Image(TextureImage image, int sx, int sy, int sw, int sh, float x0, float y0, float x1, float y1,
        (byte R, byte G, byte B) tint, Sampling sampling);

    /// <summary>A whole picture that changes from frame to frame (a movie's frame) over a rectangle.</summary>
    void Frame(TextureImage picture, float x0, float y0, float x1, float y1, Sampling sampling);

    /// <summary>A run of laid-out text.</summary>
    void Text(TextRun run);

    /// <summary>Where a screen's 3-D model, by its name, is shown.</summary>
    void Model(string name, ScreenModel model, float x0, float y0, float x1, float y1);

    /// <summary>Where the world's view is shown within the screen.</summary>
    void View(float x0, float y0, float x1, float y1);

    /// <summary>Where the picked creature's body is shown within the screen.</summary>
    void Body(float x0, float y0, float x1, float y1);
}
