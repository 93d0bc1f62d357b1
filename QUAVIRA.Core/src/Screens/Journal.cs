namespace QUAVIRA.Core.Screens;

/// <summary>One wrapped row of a Journal page: its text, its row top, and the heading weight.</summary>
public readonly record struct JournalLine(string Text, int Y, bool Heading);


/// <summary>The cut's two text weights (the narrow and the heading fonts).</summary>
public sealed record JournalFonts(QUAVIRA.Core.Text.FontMetrics Text, QUAVIRA.Core.Text.FontMetrics Heading);



/// <summary>What one book needs from the world: entry source and two text weights.</summary>
public sealed record JournalSetup(Func<int, IJournalSource> Source, JournalFonts Fonts, IReadOnlyList<string> TopNames);


/// <summary>
/// The Journal book: the index over eight rows with its page buttons, and the entry page
/// whose paragraphs wrap at two hundred pixels (`|` heading weight, `~` dropped) and turn
/// page by page.
/// </summary>
public sealed class JournalBook : QUAVIRA.Core.Screens.ISheetBook
{
    public const int EntryMark = 0x10000;     // a row carrying a key: the element tag in the high bits
    public const int Rows = 8;
    const int Buttons = 4;
    const int PressMs = 200;
    const int PageLeft = 0, PageRight = 1, IndexUp = 2, IndexDown = 3;
    /// <summary>
    /// _pageLines holds LastPage + 2 entries, so Page + 1 stays in range at page 62.
    /// </summary>
    const int LastPage = 62;                  // the last page index
    const int Paragraphs = 256;
    /// <summary>
    /// Folder 1 lists keys 160 to 191, folder 2 keys 0 to 159.
    /// </summary>
    const int NpcKeys = 160, Keys = 192;
    const int TopRows = 3;
    /// <summary>
    /// Rows start at 194 and step 12. A row at 310 or lower, with text still left, ends the page.
    /// Paragraphs are 6 apart, and the page ends once the top reaches 322.
    /// </summary>
    const int TextTop = 194, LineStep = 12, ParagraphGap = 6, PageEnd = 322, LastLineTop = 310;
    const int LineWidth = 200;

    readonly int _member;
    readonly ISheetParty _party;
    readonly SheetPanel _panel;
    readonly ISheetLayout _layout;
    readonly IJournalSource? _journal;
    readonly JournalFonts? _fonts;
    readonly QUAVIRA.Core.Sound.SoundCues? _sounds;
    readonly int[] _press;
    readonly int[] _pageLines;      // the paragraph each page starts at, -1 past the last page
    List<int> _list;
    IReadOnlyList<string> _paragraphs;

    public JournalBook(int member, ISheetParty party, SheetPanel panel, ISheetLayout layout, IJournalSource? journal, JournalFonts? fonts, QUAVIRA.Core.Sound.SoundCues? sounds = null)
    {
        _member = member;
        _party = party;
        _panel = panel;
        _layout = layout;
        _journal = journal;
        _fonts = fonts;
        _sounds = sounds;
        _press = new int[Buttons];
        _pageLines = new int[LastPage + 2];
        _list = new List<int>();
        _paragraphs = Array.Empty<string>();
        Layout = ScreenLayout.Empty;
        Entry = -1;
        ButtonDown = new bool[Buttons];
        Lines = Array.Empty<JournalLine>();
        // Four rows: the three folders at 0 to 2, and the close row at TopRows that leads a
        // listing.
        TopNames = ["", "", "", ""];
    }

    public SheetBook Book => SheetBook.Journal;
    public int Member => _member;
    public ScreenLayout Layout { get; private set; }
    public SheetPick LastPick { get; private set; }

    /// <summary>The index's listing: 0 the three folders, otherwise the folder picked.</summary>
    public int IndexType { get; private set; }
    public int IndexPage { get; private set; }          // the index page shown

    /// <summary>The entry the page shows, -1 at the index.</summary>
    public int Entry { get; private set; }
    public int Page { get; private set; }               // the entry's page shown

    /// <summary>Which of the four buttons holds its press frame.</summary>
    public bool[] ButtonDown { get; }
    public IReadOnlyList<(int Row, string Text)> IndexRows { get; private set; } = Array.Empty<(int, string)>();
    public int LitRow { get; private set; }             // the row the entries page belongs to
    public bool More => IndexType > 0 && Rows * (IndexPage + 1) < _list.Count;

    /// <summary>The wrapped rows of the entry's current page.</summary>
    public IReadOnlyList<JournalLine> Lines { get; private set; }

    /// <summary>The shown entry's name, empty at the index.</summary>
    public string TitleOf()
    {
        if (Entry < 0) return "";
        return _journal?.Name(Entry) ?? "";
    }

    /// <summary>The four title rows: the three folders and a listing's leading close row.</summary>
    public IReadOnlyList<string> TopNames
    {
        get;
        init;
    }

    public SheetTurn Turn(ScreenPointer pointer, int elapsedMs)
    {
        _panel.CountDown(elapsedMs);
        CountDownButtons(elapsedMs);
        // Rows are built before the pick so the fields match what is shown, and rebuilt after a
        // click that may change folder, page or entry.
        IndexRows = BuildRows();
        var elements = new List<ScreenElement>();
        _layout.PartyFields(elements, _party, _member);
        _layout.JournalFields(elements, [.. IndexRows.Select(r => r.Row)]);
        _layout.BookFields(elements, _party, _member, _panel, Book);
        Layout = new ScreenLayout(elements);
        LastPick = _layout.Pick(Layout, pointer);
        // A waiting deed takes the frame before any click is handled.
        if (_panel.WaitingDeed(_member, elapsedMs) is { } waiting) return waiting;
        var turn = SheetTurn.Stay;
        if (LastPick.Field != 0)
        {
            if (LastPick.Command == SheetCommand.BookElement)
            {
                if (pointer.Clicked) Click();
            }
            else if (_panel.Command(Book, _member, LastPick, pointer) is { } seam) turn = seam;
        }
        IndexRows = BuildRows();
        Draw();
        return turn;
    }

    void Click()
    {
        _sounds?.Play(23);
        // Group 0 holds the four page buttons; the argument is the button index.
        if (LastPick.Group == 0)
        {
            Press(LastPick.Argument);
            return;
        }
        // A row's pick clears the reading.
        Entry = -1;
        Page = 0;
        // A newly picked entry always reads from its first paragraph on page 0.
        _pageLines[0] = 0;
        int argument = LastPick.Argument;
        if ((argument & EntryMark) != 0)
        {
            Entry = argument & 0xFFFF;
            _paragraphs = _journal?.Paragraphs(Entry) ?? Array.Empty<string>();
        }
        else
        {
            IndexPage = 0;
            IndexType = argument;
            // The close row carries 0, so it returns to the folders with an empty list.
            _list = argument switch
            {
                1 => Enumerable.Range(NpcKeys, Keys - NpcKeys).Where(k => _journal?.Has(k) ?? false).ToList(),
                2 => Enumerable.Range(0, NpcKeys).Where(k => _journal?.Has(k) ?? false).ToList(),
                _ => new List<int>()
            };
            _paragraphs = Array.Empty<string>();
        }
    }

    void Press(int button)
    {
        ButtonDown[button] = true;
        _press[button] = PressMs;
        switch (button)
        {
            case PageLeft:
                if (Page > 0) Page--;
                return;
            case PageRight:
                // The next page opens only once Draw has recorded where it starts and text is
                // left; -1 stops it.
                if (_pageLines[Page + 1] != -1) Page = Page < LastPage ? Page + 1 : LastPage;
                return;
            case IndexUp:
                if (IndexPage > 0) IndexPage--;
                return;
            case IndexDown:
                if (Rows * (IndexPage + 1) < (IndexType == 0 ? TopRows : _list.Count + 1)) IndexPage++;
                return;
        }
    }

    void CountDownButtons(int elapsedMs)
    {
        for (int i = 0; i < Buttons; i++)
            if (_press[i] > 0)
            {
                // Only pressed buttons are counted; a button's frame drops when its time reaches
                // zero.
                _press[i] = _press[i] > elapsedMs ? _press[i] - elapsedMs : 0;
                ButtonDown[i] = _press[i] > 0;
            }
    }

    /// <summary>The eight rows: the three folders, or a listing page whose first page leads
    /// with its close row.</summary>
    List<(int Row, string Text)> BuildRows()
    {
        var rows = new List<(int Row, string Text)>();
        if (IndexType == 0)
            rows.AddRange(Enumerable.Range(0, TopRows).Select(i => (i, TopNames[i])));
        else
        {
            // Page 0 spends a row on the close row, so page 1 starts at key 7 and page 2 at key
            // 15.
            var start = IndexPage == 0 ? 0 : Rows * IndexPage - 1;   // a Close row leads the first listing page
            if (IndexPage == 0) rows.Add((0, TopNames[TopRows]));
            rows.AddRange(_list.Skip(start).Take(Rows - rows.Count).Select(k => (k | EntryMark, _journal?.Name(k) ?? "")));
        }
        // At the index the first page lights row 0; with an entry open, FindIndex gives -1 when
        // its row is not on this page.
        LitRow = Entry == -1 ? (IndexPage == 0 ? 0 : -1)
            : rows.FindIndex(r => r.Row == (Entry | EntryMark));
        return rows;
    }

    /// <summary>The page: wrapped rows from the page's first paragraph, and the paragraph
    /// the next page continues from.</summary>
    void Draw()
    {
        if (Entry == -1 || _fonts == null)
        {
            Lines = Array.Empty<JournalLine>();
            return;
        }
        (List<JournalLine> lines, int next) = Wrap(_paragraphs, _pageLines[Page], _fonts);
        Lines = lines;
        // The next page's start is written on every draw, so a page turn always follows the
        // current wrap.
        _pageLines[Page + 1] = next;
    }

    /// <summary>The wrap from a first paragraph: measured pieces up to the width of 200, backed
    /// off to a space, heads marked by `|`, rows down to 310, then the gap; the paragraph the
    /// next page starts at, or -1 when none is left.</summary>
    public static (List<JournalLine> Lines, int NextLine) Wrap(IReadOnlyList<string> paragraphs, int first, JournalFonts fonts)
    {
        var lines = new List<JournalLine>();
        int top = TextTop;
        int paragraph = first;
        // Paragraphs past 256 are never shown, and a first of -1 yields no rows.
        int total = paragraphs.Count < Paragraphs ? paragraphs.Count : Paragraphs;
        while (paragraph >= 0 && paragraph < total)
        {
            // `~` is removed before measuring, so it takes no width.
            string text = paragraphs[paragraph].Replace("~", "", StringComparison.Ordinal);
            int position = 0;
            while (true)
            {
                while (position < text.Length && text[position] == ' ') position++;
                bool heading = position < text.Length && text[position] == '|';
                position += heading ? 1 : 0;
                if (position >= text.Length) break;
                int note = (heading ? fonts.Heading : fonts.Text).StrMax(text, position, LineWidth);
                // When the rest does not fit, the cut backs off to just after the last space; with
                // no space in the piece the hard cut stays.
                if (note < text.Length - position)
                {
                    int back = note;
                    while (back > 0 && text[position + back - 1] != ' ') back--;
                    note = back > 0 ? back : note;
                }
                // At 310 or lower, a row that would not finish its paragraph ends the page, and
                // that paragraph is returned as the next page's start.
                if (position + note < text.Length && top >= LastLineTop) return (lines, paragraph);
                // An empty piece ends a plain paragraph; after a heading mark the loop goes on
                // past the mark.
                if (note <= 0) { if (!heading) break; }
                else
                {
                    lines.Add(new JournalLine(text.Substring(position, note), top, heading));
                    top += LineStep;
                    position += note;
                }
            }
            paragraph++;
            top += ParagraphGap;
            // When the gap pushes the top to 322, the page ends and the next page starts at the
            // following paragraph.
            if (top >= PageEnd) break;
        }
        return (lines, paragraph >= total ? -1 : paragraph);
    }
}
