namespace QUAVIRA.Host.Common;

/// <summary>
/// The panel, drawn onto the game's own picture -- under the renderer, so it shows through
/// either display road alike. A member's name, hit points and readied item or fight mode;
/// a read-only dialog's lines across the low part of the picture (both panels are stand-in
/// chrome).
/// </summary>
internal static class OverlayPainter
{
    /// <summary>The panel's build sizes: 6 by 9, in the game's own pixels.</summary>
    const int CharW = 6, CharH = 9, Margin = 4;

    static readonly (byte R, byte G, byte B) Text = (235, 225, 190);
    static readonly (byte R, byte G, byte B) Label = (150, 150, 150);
    static readonly (byte R, byte G, byte B) Hurt = (230, 90, 70);
    static readonly (byte R, byte G, byte B) Fight = (240, 200, 60);
    static readonly (byte R, byte G, byte B) Band = (12, 12, 20);

    /// <summary>The overlay: the party panel and the dialog lines when there are any, then
    /// the interface elements, each framed and labelled across the picture.</summary>
    public static void Paint(QUAVIRA.Runner.Walk.WalkOverlay overlay, ICanvas picture)
    {
        // The interface goes last, so its frames draw over the panel and dialog bands.
        if (overlay.Members.Count > 0)
            Panel(overlay.Members, picture);
        if (overlay.Lines.Count > 0)
            Dialog(overlay.Lines, picture);
        Interface(overlay.Interface, picture);
    }

    static void Interface(IReadOnlyList<QUAVIRA.Runner.Walk.OverlayElement> elements, ICanvas p)
    {
        foreach (var e in elements)
        {
            // Elements are placed in 640 by 480 coordinates and scaled to the picture, truncated.
            // Left 100 on a 320-wide picture gives 50.
            var x1 = e.Left * p.Width / 640;
            var y1 = e.Top * p.Height / 480;
            var x2 = e.Right * p.Width / 640;
            var y2 = e.Bottom * p.Height / 480;
            // The shade goes first, so the frame and label draw over it.
            if (e.Pressed)
                p.Shade(x1, y1, x2 - x1, y2 - y1, new(90, 80, 40));
            p.Fill(x1, y1, x2, y1, Label);
            p.Fill(x1, y2, x2, y2, Label);
            p.Fill(x1, y1, x1, y2, Label);
            p.Fill(x2, y1, x2, y2, Label);
            var shown = e.Text;
            // The label is cut to whole cells inside a 2-pixel inset: a 50-wide box holds (50-2)/6
            // = 8 characters. Max guards boxes narrower than the inset.
            p.Write(shown.Length * CharW > x2 - x1 - 2 ? shown[..Math.Max(0, (x2 - x1 - 2) / CharW)] : shown, x1 + 2, y1 + 2, Text);
        }
    }

    static void Dialog(IReadOnlyList<string> lines, ICanvas p)
    {
        // The height is a title row plus one row per line, with a margin above and below. Three
        // lines give 4*9+8 = 44 pixels, anchored to the bottom.
        var height = (lines.Count + 1) * CharH + 2 * Margin;
        var top = p.Height - height;
        p.Shade(0, top, p.Width, height, Band);
        p.Write("dialog window (stand-in)", Margin, top + Margin, Label);
        for (var i = 0; i < lines.Count; i++)
            p.Write(lines[i], Margin, top + Margin + (i + 1) * CharH, Text);
    }

    static void Panel(IReadOnlyList<QUAVIRA.Runner.Walk.MemberPanel> members, ICanvas p)
    {
        var height = (members.Count + 1) * CharH + 2 * Margin;
        // The band is a fixed 320 wide at the top left, however wide the picture is.
        p.Shade(0, 0, 320, height, Band);
        p.Write("party (stand-in panel)", Margin, Margin, Label);
        for (var i = 0; i < members.Count; i++)
        {
            var m = members[i];
            // A maximum of 0 means none is known, so only the current hit points are shown.
            var hp = m.MaxHitPoints > 0 ? $"{m.HitPoints}/{m.MaxHitPoints}" : $"{m.HitPoints}";
            // Names are cut to 14 to match the padded column, keeping the HP column aligned.
            var who = m.Name.Length > 14 ? m.Name[..14] : m.Name;
            // The cursor's mark leads the name column where a bullet would.
            var line = $"{(m.Steered ? '>' : ' ')}{who,-14} HP {hp,-9}" +
                (m.FightMode ? " FIGHT" : m.ReadiedItem.Length > 0 ? " " + m.ReadiedItem : string.Empty);
            // Fight mode's colour wins over hurt. Hurt is strictly under half: 14/30 is hurt,
            // 15/30 is not.
            var colour = m.FightMode ? Fight :
                m.MaxHitPoints > 0 && m.HitPoints * 2 < m.MaxHitPoints ? Hurt : Text;
            p.Write(line, Margin, Margin + (i + 1) * CharH, colour);
        }
    }
}
