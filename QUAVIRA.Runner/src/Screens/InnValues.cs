/*
 * Builds the inn panel values. For each roster element it reads the stored member and sets a
 * portrait, name, two status lines, a hover and, when needed, a ghost overlay. Lines then adds
 * hovers for back and ball elements. Status codes from the inn's status table choose the lines,
 * and morgue and out members show fixed lines in place of race and role. Texts are string-table
 * bases plus offsets, with %s markers filled in order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using QUAVIRA.Runner.Assets;
using QUAVIRA.Runner.Walk;
using QUAVIRA.Content.Saves;
using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Screens;
using QUAVIRA.Core.Text;

namespace QUAVIRA.Runner.Screens;

public static class InnValues
{
    /// <summary>
    /// Base for the inn lines; the line numbers Hover uses are offsets from it.
    /// </summary>
    private const int Texts = 2700;
    private const int Races = 1300;
    private const int Roles = 1400;
    private const int TownCalls = 8750;

    private const int DeadLine = 23;
    private const int StoneLine = 24;
    private const int InTownLine = 25;
    private const int MorgueLine = 26;
    private const int OutLine = 27;
    private const int AddLine = 59;
    private const int PartyOutLine = 80;
    private const int OutOn = 81;
    private const int Adventure = 82;
    private const int Temple = 83;
    private const int Morgue = 84;

    private const int Dead = 3;
    private const int Alive = 0;
    private const int Gone = 1;
    private const int Stone = 2;
    private const int ElsewhereStatus = 3;
    private const int AtTheMorgue = 4;
    private const int Out = 5;

    private static readonly (byte R, byte G, byte B) GhostColour = (139, 141, 139);

    private static void Lines(Inn inn, StringTable s, IDictionary<string, string> texts)
    {
        string Line(int n) => s.Text(Texts + n);
        // Steered member's name for the party and adventure hovers; it is empty when the party is
        // empty or that record is null.
        var steered = inn.Party.Count > 0 ? inn.Party.Records[inn.Party.Steered]?.NameText ?? "" : "";
        texts["help"] = s.Text(8857);
        foreach (var e in inn.Layout.Elements)
        {
            var key = $"{(InnCommand)e.Command}@{N(e.Area.Left)},{N(e.Area.Top)}.hover";
            var value = (InnCommand)e.Command switch
            {
                InnCommand.Back => Line(88),
                InnCommand.Ball => (InnBall)e.Argument switch
                {
                    InnBall.Out => Line(58),
                    InnBall.Morgue => Line(57),
                    InnBall.In => Line(28),
                    InnBall.Temple => Line(29),
                    InnBall.Party => CFormat.Sprintf(Line(61), steered),
                    InnBall.Adventure => CFormat.Sprintf(Line(60), steered),
                    _ => "",
                },
                _ => "",
            };
            // Elements with no matching line get no hover key.
            if (value.Length > 0)
                texts[key] = value;
        }
    }

    public static PanelValues Of(Inn inn, RosterFile roster, StringTable strings)
    {
        var texts = new Dictionary<string, string>();
        var pictures = new Dictionary<string, IReadOnlyList<PanelPicture>>();
        var images = new Dictionary<string, TextureImage>();
        foreach (var e in inn.Layout.Elements.Where(e => e.Command == (int)InnCommand.Roster))
        {
            var slot = e.Argument;
            var member = roster.Read(slot);
            var key = $"{InnCommand.Roster}@{N(e.Area.Left)},{N(e.Area.Top)}";
            var status = inn.Status.Statuses[slot];
            var name = member.NameText;
            // A Petrified value of 3 or more shows the dead picture instead of the portrait.
            pictures[key + ".portrait"] = new[] { member.Petrified >= 3
                    ? new PanelPicture("dead", WorldValues.DeadPortrait(member))
                    : new PanelPicture("portrait", LevelLoader.PortraitOf(roster.RecordOf(member))) };
            texts[key + ".name"] = name.ToUpperInvariant();
            var (line1, line2) = status == AtTheMorgue ? (strings.Text(2783), strings.Text(2784))
                : status == Out ? (strings.Text(2781), strings.Text(2782))
                : (strings.Text(Races + member.Race), strings.Text(Roles + member.ClassCode));
            texts[key + ".line1"] = line1.ToUpperInvariant();
            texts[key + ".line2"] = line2.ToUpperInvariant();
            // While the party is out, every roster hover is the same fixed line.
            texts[key + ".hover"] = inn.Status.PartyOut ? strings.Text(2780) : Hover(status, name, member, strings);
            // The ghost overlay is sized to the element's area but keyed by slot.
            if (roster.Values[slot] != 0 || status == ElsewhereStatus)
                images[$"Roster:{N(slot)}.ghost"] = Ghost(e.Area.Right - e.Area.Left, e.Area.Bottom - e.Area.Top);
        }
        Lines(inn, strings, texts);
        return new PanelValues { Texts = texts, Pictures = pictures, Images = images };
    }

    private static string Hover(int status, string name, PartyMember member, StringTable strings)
    {
        string L(int n) => strings.Text(Texts + n);
        return status switch
        {
            Gone => Format(L(DeadLine), name),
            Stone => Format(L(StoneLine), name),
            ElsewhereStatus => Format(L(InTownLine), name, strings.Text(TownCalls + member.HomeTown)),
            AtTheMorgue => Format(L(MorgueLine), name),
            Out => Format(L(OutLine), name),
            Alive => Format(L(AddLine), name),
            _ => "",
        };
    }

    /// <summary>
    /// Replaces each %s in turn, searching from the start each time, so a value containing %s gets
    /// filled by the next value. Extra values are dropped and unfilled markers stay: "%s is %s"
    /// with A gives "A is %s".
    /// </summary>
    private static string Format(string format, params string[] values)
    {
        var result = format;
        foreach (var value in values)
        {
            var at = result.IndexOf("%s", StringComparison.Ordinal);
            if (at < 0)
                break;
            result = result[..at] + value + result[(at + 2)..];
        }
        return result;
    }

    /// <summary>
    /// Checkerboard of opaque grey pixels, four bytes each with the fourth set to 255. Rows
    /// alternate their start column, so width 4 fills columns 0 and 2 in row 0 and columns 1 and 3
    /// in row 1; the rest stay zero.
    /// </summary>
    private static TextureImage Ghost(int width, int height)
    {
        var pixels = new byte[width * height * 4];
        for (var y = 0; y < height; y++)
            for (var x = y & 1; x < width; x += 2)
            {
                var i = (y * width + x) * 4;
                (pixels[i], pixels[i + 1], pixels[i + 2], pixels[i + 3]) = (GhostColour.R, GhostColour.G, GhostColour.B, (byte)255);
            }
        return new TextureImage(width, height, pixels);
    }

    private static string N(int value) => value.ToString(CultureInfo.InvariantCulture);
}
