using QUAVIRA.HostApi;

namespace QUAVIRA.Host.Common;

/// <summary>
/// A menu or town screen painted with no skin: the screen's name in a corner, and each of its elements
/// framed where it lies and labelled with its text, the way <see cref="OverlayPainter"/> paints a walk's
/// interface (stand-in chrome).
/// </summary>
internal static class ScreenPainter
{
    /// <summary>The letters' cell, in the canvas's units.</summary>
    const int CharW = 6, Margin = 4;

    static readonly (byte R, byte G, byte B) Back = (20, 18, 28);
    static readonly (byte R, byte G, byte B) Text = (235, 225, 190);
    static readonly (byte R, byte G, byte B) Label = (150, 150, 150);
    static readonly (byte R, byte G, byte B) Pressed = (90, 80, 40);

    /// <summary>The screen over the whole canvas, its elements placed in 640 by 480 coordinates.</summary>
    public static void Paint(in ScreenFrame screen, ICanvas canvas)
    {
        canvas.Clear(Back);
        canvas.Write($"{screen.Kind} (stand-in screen)", Margin, Margin, Label);
        foreach (ref readonly var e in screen.ElementSpan)
        {
            // Scaled to the canvas and truncated: left 100 on a 320-wide canvas gives 50.
            int x1 = e.Left * canvas.Width / 640, y1 = e.Top * canvas.Height / 480;
            int x2 = e.Right * canvas.Width / 640, y2 = e.Bottom * canvas.Height / 480;
            // A text element is its text alone; anything else is framed, shaded while pressed.
            if (e.Kind != ScreenElementKind.Text)
            {
                if (e.Pressed != 0)
                    canvas.Shade(x1, y1, x2 - x1, y2 - y1, Pressed);
                canvas.Fill(x1, y1, x2, y1, Label);
                canvas.Fill(x1, y2, x2, y2, Label);
                canvas.Fill(x1, y1, x1, y2, Label);
                canvas.Fill(x2, y1, x2, y2, Label);
            }
            string text = screen.TextOf(in e).ToString();
            // The text is cut to whole cells inside a 2-unit inset; Max guards boxes narrower than it.
            int fits = Math.Max(0, (x2 - x1 - 2) / CharW);
            canvas.Write(text.Length > fits ? text[..fits] : text, x1 + 2, y1 + 2, Text);
        }
    }
}
