using QUAVIRA.Core.Sound;
using QUAVIRA.Core.Text;

namespace QUAVIRA.Core.Screens;

/// <summary>
///     The combat options book's rules page and every rule it edits.
/// </summary>
public sealed class OptionsBook
{
    private const int PressMs = 200;
    private const int ListCount = 16;
    public const string ClearKey = "Backspace";
    public const string CancelKey = "Escape";

    /// <summary>
    ///     The defaults the keys page resets to.
    /// </summary>
    private readonly OptionSets _defaults;

    /// <summary>
    ///     Whether Reset all may be used.
    /// </summary>
    private readonly bool _canReset;

    /// <summary>
    ///     The sound banks.
    /// </summary>
    private readonly SoundCues _sounds;

    /// <summary>
    ///     The font's width of a text, in points.
    /// </summary>
    private readonly Func<string, int> _width;

    /// <summary>
    ///     The dialogue strings.
    /// </summary>
    private readonly StringTable _strings;

    /// <summary>
    ///     The items of every drop-down, classic's first.
    /// </summary>
    private readonly IReadOnlyList<string[]> _items;

    /// <summary>
    ///     The distance from the pointer to the dragged knob's left edge.
    /// </summary>
    private int _slideOffset;

    /// <summary>
    ///     Whether the pointer was held down when the open list opened.
    /// </summary>
    private bool _dropHeld;

    /// <summary>
    ///     The yes/no dialogue open over the book, or null.
    /// </summary>
    private ButtonRequest? _request;

    /// <summary>
    ///     What the dialogue does with its answer.
    /// </summary>
    private Action<int>? _answered;

    /// <summary>
    ///     The controls the pointer went down on.
    /// </summary>
    private readonly Dictionary<OptionsCommand, int> _pressed = new();

    /// <summary>
    ///     The drop-down open on the page, -1 while it is shut.
    /// </summary>
    private int _activeList = -1;

    /// <summary>
    ///     The item the pointer is over in the open list, -1 over none.
    /// </summary>
    private int _hovered = -1;

    /// <summary>
    ///     The slider the pointer is dragging, -1 while none is.
    /// </summary>
    private int _sliding = -1;

    public OptionsBook(OptionSets current, OptionSets defaults, IReadOnlyList<OptionsRow> ours,
        StringTable strings, Func<string, int>? textWidth, SoundCues? sounds,
        int page = 2, int keyScreen = 0, bool canReset = true)
    {
        // The book edits only Sets, and never writes current.
        Sets = current.Copy();
        _defaults = defaults;
        OurRows = ours.ToList();
        _strings = strings;
        // Without a font, each character counts 5 points, so "Medium" is 30 wide.
        _width = textWidth ?? (t => t.Length * 5);
        _sounds = sounds;
        _canReset = canReset;
        Page = page;
        KeyScreen = keyScreen;
        var items = new List<string[]>();
        // Classic items are string numbers read at 4000 + n, while the player's rows bring their
        // own text.
        items.AddRange(ClassicOptionsBook.DropLists
            .Select(l => l.Choices.Select(n => strings.Text(4000 + n)).ToArray()));
        items.AddRange(OurRows.Select(r => r.Choices.ToArray()));
        _items = items;
    }

    /// <summary>
    ///     The action whose key is being bound, -1 while none is.
    /// </summary>
    public int Binding { get; private set; } = -1;

    /// <summary>
    ///     The title on the player's own tab.
    /// </summary>
    public string OurTitle { get; init; } = "display";

    /// <summary>
    ///     The shown name of a key.
    /// </summary>
    public Func<string, string> KeyName { get; init; } = name => name.ToUpperInvariant();

    /// <summary>
    ///     The book's own numbers, moved as the player drags.
    /// </summary>
    public OptionSets Sets { get; }

    /// <summary>
    ///     The player's own rows – their choices are edited.
    /// </summary>
    public List<OptionsRow> OurRows { get; }

    /// <summary>
    ///     The inset page the book shows.
    /// </summary>
    public int Page { get; private set; }

    /// <summary>
    ///     The key page in view, 0 to 2.
    /// </summary>
    public int KeyScreen { get; private set; }

    /// <summary>
    ///     Whether the player has closed the book.
    /// </summary>
    public bool Closed { get; private set; }

    /// <summary>
    ///     Whether the dialogue about resetting all rules got yes for an
    ///     answer.
    /// </summary>
    public bool ResetAsked { get; set; }

    /// <summary>
    ///     The yes/no dialogue the book's buttons raise, or null.
    /// </summary>
    public ButtonRequest? Request => _request;

    /// <summary>
    ///     One frame's clicks, drags and key presses – in that order.
    /// </summary>
    /// <param name="pointer">Where the pointer is and went down or up.</param>
    /// <param name="elapsedMs">One frame's worth of milliseconds.</param>
    /// <param name="keyName">The key pressed this frame, or nothing.</param>
    public void Turn(ScreenPointer pointer, int elapsedMs, string? keyName)
    {
        // The keys are copied first because entries are removed while looping. A pressed button
        // stays lit for PressMs, 200 ms, after its click.
        foreach (var c in _pressed.Keys.ToList())
        {
            _pressed[c] -= elapsedMs;
            if (_pressed[c] <= 0)
            {
                _pressed.Remove(c);
            }
        }

        // The dialogue takes every input of the frame, and nothing below runs until it shuts.
        var request = _request;
        if (request is not null)
        {
            request.Turn(pointer, elapsedMs);
            if (request.Closed)
            {
                // _request is cleared before the answer runs, because an answer may open the next
                // dialogue through Ask. In the other order the new dialogue would be dropped at
                // once.
                _request = null;
                _answered?.Invoke(request.Answer);
            }

            return;
        }

        // While a key is being bound the pointer is ignored, and only a key press counts.
        if (Binding >= 0)
        {
            if (keyName is not null)
            {
                PressKey(keyName);
            }

            return;
        }

        Slide(pointer);
        // FollowList runs before Click so that _hovered already holds the row under the pointer
        // when a DropItem click chooses it.
        if (_activeList >= 0)
        {
            FollowList(pointer);
        }

        // No click lands while a knob is being dragged. Slide, just above, ends the drag on the
        // frame the pointer is let go.
        if (pointer.Clicked && _sliding < 0)
        {
            Click(pointer);
        }
    }

    /// <summary>
    ///     What the book is showing now.
    /// </summary>
    public ScreenLayout Layout
    {
        get
        {
            var request = _request;
            if (request is not null)
            {
                return request.Layout;
            }

            var open = _activeList >= 0;
            var elements = new List<ScreenElement>
            {
                Field(OptionsCommand.Exit, 0, ClassicOptionsBook.ExitBall, _pressed.ContainsKey(OptionsCommand.Exit)),
                Field(OptionsCommand.Defaults, 0, ClassicOptionsBook.DefaultsButton,
                    _pressed.ContainsKey(OptionsCommand.Defaults))
            };
            foreach (var tab in TabOrder)
            {
                // Only the player's tab, 4, carries a title; the classic tabs show none.
                elements.Add(Field(OptionsCommand.Tab, tab, ClassicOptionsBook.Tabs[tab], tab == Page) with
                {
                    Text = tab == 4 ? OurTitle : ""
                });
            }

            if (Page == 2)
            {
                // The argument is 1 when Reset is barred.
                elements.Add(Field(OptionsCommand.Reset, _canReset ? 0 : 1, ClassicOptionsBook.ResetButton,
                    _pressed.ContainsKey(OptionsCommand.Reset)));
            }

            AddSliders(elements);
            if (Page == 3)
            {
                AddKeys(elements);
            }

            AddLists(elements);
            if (Page == 4)
            {
                for (var r = 0; r < OurRows.Count; r++)
                {
                    // Rows fill columns of seven, so row 9 sits third down in column 1, at (408,
                    // 202).
                    var (x, y) = OurPlace(r);
                    // The label keeps the box's row and moves to OurLabelX within its column: 108,
                    // or 330 in the second column.
                    elements.Add(Text(OptionsText.Label,
                        ClassicOptionsBook.Box(x - OurListX + OurLabelX, y + 5, 72, 14), OurRows[r].Label));
                }
            }

            if (open)
            {
                // With a list open, the rest of the page takes no clicks.
                elements = elements.Select(element => element with { Inert = true }).ToList();
                AddOpenList(elements);
            }

            if (Binding >= 0)
            {
                elements.Add(Text(OptionsText.KeyDialog, ClassicOptionsBook.KeyDialog, ""));
            }

            elements.Add(Text(OptionsText.InfoLine, ClassicOptionsBook.InfoBar, _strings.Text(8518)));
            return new ScreenLayout(elements);
        }
    }

    /// <summary>
    ///     The inset pages' tabs, in the order they are laid out.
    /// </summary>
    private static ReadOnlySpan<int> TabOrder => new[] { 1, 0, 2, 3, 4 };

    private static ScreenElement Field(OptionsCommand command, int argument, ScreenArea area,
        bool pressed = false) => new((int)command, argument, area, ScreenElementKind.Button, "", pressed);

    private static ScreenElement Text(OptionsText kind, ScreenArea area, string text) =>
        new(0, (int)kind, area, ScreenElementKind.Text, text, false);

    /// <summary>
    ///     The page's sliders: each knob, plus its value box where it has one.
    /// </summary>
    private void AddSliders(List<ScreenElement> e)
    {
        for (var i = 0; i < ClassicOptionsBook.Sliders.Count; i++)
        {
            var slider = ClassicOptionsBook.Sliders[i];
            if (slider.Page != Page)
            {
                continue;
            }

            e.Add(Field(OptionsCommand.Slider, i, ClassicOptionsBook.Box(KnobX(i), slider.Y, 17, 20), _sliding == i));
            if (slider.BoxX < 0)
            {
                continue;
            }

            e.Add(Text(OptionsText.SliderBox, ClassicOptionsBook.Box(slider.BoxX, slider.BoxY, 29, 16),
                SliderValue(i).ToString(System.Globalization.CultureInfo.InvariantCulture)));
        }
    }

    /// <summary>
    ///     The shut drop-downs of the page: their shown box, their arrow, and
    ///     the mouse lists' labels.
    /// </summary>
    private void AddLists(List<ScreenElement> e)
    {
        foreach (var list in ListsOfPage().Where(l => l != _activeList))
        {
            var (box, arrow) = Places(list);
            e.Add(Text(OptionsText.DropBox, box, _items[list][Choice(list)]));
            e.Add(Field(OptionsCommand.DropArrow, list, arrow));
            // Lists 14 and 15 are the mouse axes and get labels 4300 and 4301 beside their box.
            if (list is >= 14 and <= 15)
            {
                e.Add(Text(OptionsText.Label, ClassicOptionsBook.Box(box.Left - 80, box.Top + 5, 76, 14),
                    _strings.Text(4300 + list - 14)));
            }
        }
    }

    /// <summary>
    ///     An open drop-down's list: the chosen item's box, its pressed arrow,
    ///     and a row for every item, the one under the pointer lit.
    /// </summary>
    private void AddOpenList(List<ScreenElement> e)
    {
        var list = _activeList;
        var (box, arrow) = Places(list);
        e.Add(Text(OptionsText.DropBox, box, _items[list][Choice(list)]));
        e.Add(new ScreenElement((int)OptionsCommand.DropArrow, list, arrow,
            ScreenElementKind.Button, "", true));
        var top = RowsTop(list);
        var count = _items[list].Length;
        for (var row = 0; row < count; row++)
        {
            // The last row is 2 points taller, matching the 12 * count + 2 height that RowsTop
            // lifts by.
            var bottom = top + 12 * (row + 1) + (row == count - 1 ? 2 : 0);
            e.Add(new ScreenElement((int)OptionsCommand.DropItem, row,
                new ScreenArea(box.Left, top + 12 * row, arrow.Right, bottom), ScreenElementKind.Button,
                _items[list][row], row == _hovered));
        }
    }

    /// <summary>
    ///     The arrows and the action boxes of the current key page.
    /// </summary>
    private void AddKeys(List<ScreenElement> e)
    {
        if (KeyScreen < 2)
        {
            e.Add(Field(OptionsCommand.NextKeys, 0, ClassicOptionsBook.NextKeys,
                _pressed.ContainsKey(OptionsCommand.NextKeys)));
        }

        if (KeyScreen > 0)
        {
            e.Add(Field(OptionsCommand.PreviousKeys, 0, ClassicOptionsBook.PreviousKeys,
                _pressed.ContainsKey(OptionsCommand.PreviousKeys)));
        }

        foreach (var row in ClassicOptionsBook.KeyRows.Where(r => r.Screen == KeyScreen))
        {
            var keys = Sets.Keys[row.Action];
            // At most two keys are shown, and an action with none shows string 4000.
            var text = keys.Count == 0
                ? _strings.Text(4000)
                : string.Join(", ", keys.Take(2).Select(KeyName));
            e.Add(Text(OptionsText.Label, ClassicOptionsBook.Box(178, row.Y + 2, 110, 10),
                _strings.Text(4300 + row.Label)));
            e.Add(new ScreenElement((int)OptionsCommand.KeyBox, row.Action,
                ClassicOptionsBook.Box(290, row.Y, 140, 12), ScreenElementKind.Button, text,
                Binding == row.Action));
        }
    }

    /// <summary>
    ///     Whatever the pointer went down on.
    /// </summary>
    /// <param name="pointer">Where the pointer is and went down.</param>
    private void Click(ScreenPointer pointer)
    {
        var field = Layout.Field(Layout.FieldAt(pointer.X, pointer.Y));
        if (field is null)
        {
            // A click on no field shuts any open list.
            _activeList = -1;
            return;
        }

        var command = (OptionsCommand)field.Command;
        // A barred Reset only plays cue 22, while every other hit plays 23 first.
        if (command == OptionsCommand.Reset && !_canReset)
        {
            _sounds?.Play(22);
            return;
        }

        _sounds?.Play(23);
        switch (command)
        {
            case OptionsCommand.Tab:
                Page = field.Argument;
                break;
            case OptionsCommand.Exit:
                _pressed[command] = PressMs;
                Closed = true;
                break;
            case OptionsCommand.Defaults:
                _pressed[command] = PressMs;
                PageDefaults();
                break;
            case OptionsCommand.Reset:
                _pressed[command] = PressMs;
                // Two dialogues open in turn. Any answer to the warning opens the second, and only
                // the second's answer sets ResetAsked, which is true for any non-zero answer.
                Ask(4044, _ => Ask(4045, yes => ResetAsked = yes != 0, false), warning: true);
                break;
            case OptionsCommand.Slider:
                _sliding = field.Argument;
                // The pointer's distance to the knob is kept so the knob does not jump under the
                // pointer when the drag starts.
                _slideOffset = KnobX(field.Argument) - pointer.X;
                break;
            case OptionsCommand.DropArrow:
                OpenOrClose(field.Argument, pointer);
                break;
            case OptionsCommand.DropItem:
                Choose(_activeList, _hovered);
                break;
            case OptionsCommand.KeyBox:
                Binding = field.Argument;
                break;
            case OptionsCommand.NextKeys:
            case OptionsCommand.PreviousKeys:
                _pressed[command] = PressMs;
                // The key screen is clamped to the three screens, 0 to 2.
                KeyScreen = ClassicOptionsBook.Within(KeyScreen + (command == OptionsCommand.NextKeys ? 1 : -1), 0, 2);
                break;
        }
    }

    /// <summary>
    ///     The list's arrow: opens it, or shuts it if it is the one open.
    /// </summary>
    private void OpenOrClose(int list, ScreenPointer pointer)
    {
        if (_activeList == list)
        {
            _activeList = -1;
            return;
        }

        _activeList = list;
        // The open list lights the current choice until the pointer moves over a row.
        _hovered = Choice(list);
        _dropHeld = pointer.Held;
    }

    /// <summary>
    ///     The open list following the pointer: the item under it lights, and
    ///     a release of the press that opened it over the list chooses it.
    /// </summary>
    private void FollowList(ScreenPointer pointer)
    {
        // released is true only on the frame the press that opened the list ends. _dropHeld then
        // stays false, so later releases choose nothing.
        var released = _dropHeld && !pointer.Held;
        _dropHeld &= pointer.Held;
        var (box, arrow) = Places(_activeList);
        var top = RowsTop(_activeList);
        if (pointer.X < box.Left - 1 || pointer.X > arrow.Right - 3)
        {
            return;
        }

        for (var row = 0; row < _items[_activeList].Length; row++)
        {
            // Neighbouring rows share their edge point and the later row wins, so at top + 12 the
            // pointer is over row 1.
            if (pointer.Y >= top + 12 * row && pointer.Y <= top + 12 * (row + 1))
            {
                _hovered = row;
            }
        }

        if (released && pointer.Y >= top && pointer.Y <= top + 12 * _items[_activeList].Length)
        {
            Choose(_activeList, _hovered);
        }
    }

    /// <summary>
    ///     The slider following the pointer while it is held down.
    /// </summary>
    private void Slide(ScreenPointer pointer)
    {
        if (_sliding < 0)
        {
            return;
        }

        if (!pointer.Held)
        {
            _sliding = -1;
            return;
        }

        var slider = ClassicOptionsBook.Sliders[_sliding];
        const int Pathway = 96;
        // The knob's left edge is clamped to a 96-point track, so x runs from 0 to 96 and value =
        // x * 100 / 96. For example, x of 48 gives 50, and a tenths slider rounds that to (50 + 5)
        // / 10 = 5.
        var x = ClassicOptionsBook.Within(pointer.X + _slideOffset, slider.Left, slider.Left + Pathway) - slider.Left;
        var value = x * 100 / Pathway;
        SetSliderValue(_sliding, slider.Tenths ? (value + 5) / 10 : value);
    }

    /// <summary>
    ///     Binds the pressed key to the action being bound, clears the
    ///     action's keys, or cancels.
    /// </summary>
    private void PressKey(string name)
    {
        var keys = Sets.Keys[Binding];
        if (name == ClearKey)
        {
            keys.Clear();
        }
        else if (name != CancelKey)
        {
            // A key means one action.
            foreach (var list in Sets.Keys)
            {
                // Matching ignores case, so taking "a" from another action frees "A" as well.
                list.RemoveAll(k => string.Equals(k, name, StringComparison.OrdinalIgnoreCase));
            }

            // The newest key goes first and only two are kept. With A and B bound, pressing C
            // leaves C and A.
            keys.Insert(0, name);
            if (keys.Count > 2)
            {
                keys.RemoveRange(2, keys.Count - 2);
            }
        }

        // Clearing, cancelling and binding all end the binding on this one key press.
        Binding = -1;
    }

    /// <summary>
    ///     Moves a list to the chosen item, taking the rules the item sets
    ///     with it.
    /// </summary>
    private void Choose(int list, int row)
    {
        _activeList = -1;
        var graphics = Sets.Graphics;
        switch (list)
        {
            case 0:
                graphics[1] = row;
                break;
            case 1:
                Sets.SetGraphicsDefaults(row, graphics[2]);
                break;
            case 2:
                Sets.SetGraphicsDefaults(row != 0 ? 2 : 1, row);
                // A non-zero zoom forces graphics[5] to 2. Zoom 0 keeps it but clamps it to 0 or
                // 1.
                graphics[5] = row != 0 ? 2 : ClassicOptionsBook.Within(graphics[5], 0, 1);
                break;
            case >= 3 and <= 7:
                graphics[list] = row;
                break;
            case 8:
                Sets.SetGameDefaults(row);
                break;
            case >= 9 and <= 13:
                // Lists 9 to 13 write Game[1] to Game[5]. List 8, which reads Game[0], goes
                // through SetGameDefaults instead.
                Sets.Game[list - 8] = row;
                break;
            case >= 14 and <= 15:
                Sets.MouseAxes[list - 14] = row;
                break;
            default:
                // Lists from ListCount, 16, up are the player's rows, so list 16 is OurRows[0].
                // The record is replaced with a copy, not edited in place.
                OurRows[list - ListCount] = OurRows[list - ListCount] with { Choice = row };
                break;
        }
    }

    private const int OurTop = 150;
    private const int OurStep = 26;
    private const int OurPerColumn = 7;
    private const int OurColumn = 222;
    private const int OurLabelX = 108;
    private const int OurListX = 186;
    private const int OurListBottom = 340;

    /// <summary>
    ///     Sets the current tab's rules back to their defaults.
    /// </summary>
    private void PageDefaults()
    {
        switch (Page)
        {
            case 0:
                OptionSets.SoundDefaults.ToArray().CopyTo(Sets.Sound, 0);
                break;
            case 1:
            {
                var zoom = Sets.Graphics[2];
                // The zoom is kept and picks the same preset argument that choosing it in list 2
                // does.
                Sets.SetGraphicsDefaults(zoom != 0 ? 2 : 1, zoom);
                break;
            }
            case 2:
                Sets.SetGameDefaults(1);
                break;
            case 3:
                _defaults.MouseAxes.CopyTo(Sets.MouseAxes, 0);
                for (var a = 0; a < 35; a++)
                {
                    // ToList gives each action a list of its own, so binding keys later does not
                    // change _defaults.
                    Sets.Keys[a] = _defaults.Keys[a].ToList();
                }

                break;
            default:
                for (var r = 0; r < OurRows.Count; r++)
                {
                    OurRows[r] = OurRows[r] with { Choice = OurRows[r].Default };
                }

                break;
        }
    }

    /// <summary>
    ///     Opens the yes/no card's dialogue over the book.
    /// </summary>
    private void Ask(int text, Action<int> answered, bool warning = false)
    {
        _request = new ButtonRequest(_strings.Text(text), new ClassicRequestLayout(), _sounds, warning);
        _answered = answered;
    }

    /// <summary>
    ///     The shown lists of the current page, classic's inset first.
    /// </summary>
    private IEnumerable<int> ListsOfPage()
    {
        if (Page == 4)
        {
            // The player's lists are numbered from ListCount so they follow the classic ones in
            // _items.
            return Enumerable.Range(ListCount, OurRows.Count);
        }

        // On the keys page, drop-downs show only on the first key screen.
        return Enumerable.Range(0, ListCount)
            .Where(l => ClassicOptionsBook.DropLists[l].Page == Page && (Page != 3 || KeyScreen == 0));
    }

    /// <summary>
    ///     A list's chosen item, clamped for an answer outside its items.
    /// </summary>
    private int Choice(int list)
    {
        // Lists 0 and 1 read Graphics[1] and Graphics[0], crossed, while lists 2 to 7 each read
        // their own slot.
        var index = list switch
        {
            0 => Sets.Graphics[1],
            1 => Sets.Graphics[0],
            >= 2 and <= 7 => Sets.Graphics[list],
            >= 8 and <= 13 => Sets.Game[list - 8],
            >= 14 and <= 15 => Sets.MouseAxes[list - 14],
            _ => OurRows[list - ListCount].Choice
        };
        // An index outside the items shows the first item instead of throwing.
        return index < 0 || index >= _items[list].Length ? 0 : index;
    }

    /// <summary>
    ///     A list's shown box and arrow boxes.
    /// </summary>
    private (ScreenArea Box, ScreenArea Arrow) Places(int list)
    {
        int x, y;
        if (list >= ListCount)
        {
            (x, y) = OurPlace(list - ListCount);
        }
        else
        {
            (_, x, y, _, _) = ClassicOptionsBook.DropLists[list];
        }

        // The box fits the widest item plus 8, and a list with no items gets 48.
        var widest = _items[list].Length == 0 ? 48 : _items[list].Max(t => _width(t));
        return (ClassicOptionsBook.Box(x, y, widest + 8, 23), ClassicOptionsBook.Box(x + widest + 8, y, 23, 23));
    }

    /// <summary>
    ///     The topmost row of an open list: below the box, or lifted above it
    ///     the way its Up flag asks.
    /// </summary>
    private int RowsTop(int list)
    {
        var (box, _) = Places(list);
        // Each item takes 12 points, plus 2 for the frame, so 3 items need 38.
        var height = 12 * _items[list].Length + 2;
        // Classic lists take their fixed Up flag. The player's lists go up only when opening down
        // would pass OurListBottom, 340.
        var up = list < ListCount ? ClassicOptionsBook.DropLists[list].Up : box.Bottom + height > OurListBottom;
        return up ? box.Top - height + 1 : box.Bottom + 1;
    }

    /// <summary>
    ///     An "Our choice" box's top-left on its list.
    /// </summary>
    private static (int X, int Y) OurPlace(int row) =>
        (OurListX + OurColumn * (row / OurPerColumn), OurTop + OurStep * (row % OurPerColumn));

    /// <summary>
    /// Sliders 0 to 4 are sound, 5 and 6 are Graphics[8] and Graphics[9], and any higher slider is
    /// Game[7].
    /// </summary>
    private int SliderValue(int slider) => slider switch
    {
        < 5 => Sets.Sound[slider],
        5 => Sets.Graphics[8],
        6 => Sets.Graphics[9],
        _ => Sets.Game[7]
    };

    private void SetSliderValue(int slider, int value)
    {
        switch (slider)
        {
            case < 5:
                Sets.Sound[slider] = value;
                break;
            case 5:
                Sets.Graphics[8] = value;
                break;
            case 6:
                Sets.Graphics[9] = value;
                break;
            default:
                Sets.Game[7] = value;
                break;
        }
    }

    /// <summary>
    ///     The knob's left edge for a value on its slider, rounded to the
    ///     nearest of the slider's 97 positions; a tenths slider's value is
    ///     scaled by ten first.
    /// </summary>
    private int KnobX(int slider)
    {
        var option = ClassicOptionsBook.Sliders[slider];
        var value = option.Tenths ? SliderValue(slider) * 10 : SliderValue(slider);
        // This is the inverse of Slide, rounded: a value of 50 gives (4800 + 50) / 100 = 48, and
        // 100 gives 96. A tenths value of 5 is scaled to 50 first, so it also gives 48.
        return option.Left + (value * 96 + 50) / 100;
    }
}

/// <summary>
///     One drop-down: the inset page it is drawn on, its box's top-left corner,
///     the items its arrow opens, and whether the list is lifted above its box.
/// </summary>
public sealed record OptionsDropList(int Page, int X, int Y, IReadOnlyList<string> Items, bool Up = false);
