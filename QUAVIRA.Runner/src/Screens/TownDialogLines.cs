/*
 * Turns a building's talk into text elements for the town dialog. Ring feeds every line, with the
 * speaker caption recoloured, through DialogLines, which wraps it by the font's width. Of then
 * takes the rows from dialog.FirstLine, stops at the first empty one, and stacks them upward from
 * a fixed bottom edge. Messages joins the parts of the messages over up to twice as many rows into
 * plain strings.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

using QUAVIRA.Runner.Walk;
using QUAVIRA.Core.Screens;
using QUAVIRA.Core.Text;

namespace QUAVIRA.Runner.Screens;

public static class TownDialogLines
{
    const int Left = 116, Right = 528, Bottom = 428, Height = 14;
    const char SpeakerColour = '\a', TextColour = '\x01';

    public static readonly IReadOnlyList<Walk.PanelPicture> Top = new[] { new Walk.PanelPicture("back", 0) };

    public const string Expanded = "dialog.expanded";

    public static List<ScreenElement> Of(TownBuilding building, FontMetrics font) =>
        Of(building.Talk, building.Dialog, font, 0);

    public static List<ScreenElement> Of(BuildingTalk talk, DialogDrag dialog, FontMetrics font,
        int command) => Of(talk.Name, talk.Lines, dialog, font, command);

    public static List<ScreenElement> Of(string name, IEnumerable<string> said, DialogDrag dialog,
        FontMetrics font, int command)
    {
        DialogLines ring = Ring(name, said, font);
        // The newest line sits at the dialog's bottom, older lines above it.
        List<string> window =
            Enumerable.Range(dialog.FirstLine, dialog.Rows).Select(ring.Text).TakeWhile(t => t.Length > 0)
                .Reverse().ToList();
        var lines = new List<ScreenElement>();
        for (int r = 0; r < window.Count; ++r)
        {
            // Rows are 14 pixels high and end at 428, so with three lines the tops are 400, 414
            // and 428.
            int top = Bottom - Height * (window.Count - 1 - r);
            lines.Add(new ScreenElement(command, r, new ScreenArea(Left, top, Right, top + Height),
                ScreenElementKind.Text, window[r]));
        }
        return lines;
    }

    public static IReadOnlyList<string> Messages(BuildingTalk talk, DialogDrag dialog, FontMetrics font) =>
        Messages(talk.Name, talk.Lines, dialog, font);

    public static IReadOnlyList<string> Messages(string name, IEnumerable<string> said, DialogDrag dialog,
        FontMetrics font)
    {
        var messages = new List<string>();
        messages.AddRange(
            Ring(name, said, font).Messages(dialog.FirstLine, 2 * dialog.Rows)
                .Select(m => string.Concat(m.Select(p => p.Text))));
        return messages;
    }

    static DialogLines Ring(string name, IEnumerable<string> lines, FontMetrics font)
    {
        var ring = new DialogLines(
            (text, start, width) => font?.StrMax(StringTable.CString(text, 0), start, width) ??
                DialogLines.CLength(text, start));
        // A line led by the speaker's caption shows the caption in the speaker's colour, the rest in the text colour.
        string caption = name + ": ";
        foreach (string line in lines)
        {
            string seam = line.StartsWith(caption, System.StringComparison.Ordinal)
                ? SpeakerColour + caption + TextColour + line[caption.Length..]
                : line;
            // Encodes the line as Latin-1 and appends a NUL so the text ends like a C string.
            byte[] latin = Encoding.Latin1.GetBytes(seam + "\0");
            // Each Format call wraps one row from start and returns where the next row begins. All
            // of the loop's work is in its condition, and the loop ends when Format returns 0.
            for (int start = 0, next; (next = ring.Format(latin, start)) != 0; start = next)
            {
            }
        }
        return ring;
    }
}
