using QUAVIRA.Host.Common.Ui;
using QUAVIRA.Recording.Marks;
using Facts = QUAVIRA.Recording.Marks.PointFacts;

namespace QUAVIRA.Host.Common;

/// <summary>What the interface says of a point on screen: the drawn element there, if
/// there is one.</summary>
internal static class InterfaceFacts
{
    /// <summary>
    /// Null when there is no skin or no element at the point; callers then supply their own facts.
    /// </summary>
    public static Facts? At(IWalkDrawing drawing, (int X, int Y) screenPoint)
        => drawing.Skin?.ElementAt(screenPoint) is { } element
            ? Facts.Nothing with { Kind = "interface", File = element.Files, Interface = Describe(element) }
            : null;

    private static string Describe(DrawnElement e)
        => $"{e.Screen} {e.Command} {e.Argument} ({e.Kind}){(e.IsGap ? " GAP: " + e.As : "")}; box {e.Left},{e.Top} to {e.Right},{e.Bottom}"
            + (e.Files.Length > 0 ? "; picture " + e.Files : "")
            + (e.Detail.Length > 0 ? "; drew " + e.Detail : "");

    /// <summary>How wide a run of text is drawn with this drawing.</summary>
    public static Func<string, int> Measure(SkinPainter? skin)
        => skin?.Placement != null ? skin.TextWidth : text => text.Length * 6;

    /// <summary>A shaded box holding a few lines at a spot: drawn by the skin when it has
    /// a placement, otherwise as wide as its longest line in the plain font.</summary>
    public static void Box(ICanvas canvas, SkinPainter? skin, IReadOnlyList<string> lines, (int X, int Y) at, int textWidth = 0)
    {
        if (skin?.Placement != null)
        {
            skin.InspectBox(canvas, lines, at, textWidth);
            return;
        }

        // A negative coordinate falls back to 4; the floor of 2 keeps the shade, which starts 2
        // pixels left and above the text, on the canvas.
        var x = Math.Max(2, at.X < 0 ? 4 : at.X);
        var y = Math.Max(2, at.Y < 0 ? 4 : at.Y);
        // Rows are 10 pixels apart; 3 lines of at most 20 characters shade 126x34.
        canvas.Shade(x - 2, y - 2, lines.Max(l => l.Length) * 6 + 6, lines.Count * 10 + 4, (14, 10, 6));
        for (var row = 0; row < lines.Count; row++)
            canvas.Write(lines[row], x, y + row * 10, (238, 224, 184));
    }
}
