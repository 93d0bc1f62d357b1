using QUAVIRA.Core.Composition;
using QUAVIRA.Core.Screens;
using QUAVIRA.HostApi;
using QUAVIRA.Runner.Screens;
using QUAVIRA.Runner.Walk;
using ScreenElement = QUAVIRA.Core.Screens.ScreenElement;
using ScreenElementKind = QUAVIRA.Core.Screens.ScreenElementKind;

namespace QUAVIRA.Runner.Menus;

/// <summary>
/// A rectangle in the original's inclusive 0–639 by 0–479 coordinates.
/// </summary>
public sealed record MenuBox(int Left, int Top, int Right, int Bottom)
{
    /// <summary>The same box moved by <paramref name="stepX" />/<paramref name="stepY" /> per step,
    /// <paramref name="steps" /> times.</summary>
    public ScreenArea At(int steps, int stepX, int stepY)
        => new(Left + steps * stepX, Top + steps * stepY, Right + steps * stepX, Bottom + steps * stepY);
}

/// <summary>
/// The whole of one menu's face: the first box of each kind and the distance to the next one.
/// Every number is an absolute coordinate of the original's 640×480 frame.
/// </summary>
public sealed record MenuLayout
{
    /// <summary>The menu's title line.</summary>
    public MenuBox Title { get; init; }
    /// <summary>The first item of a list menu.</summary>
    public MenuBox FirstItem { get; init; }
    /// <summary>The vertical distance between two items.</summary>
    public int ItemStep { get; init; }
    /// <summary>The shared description line.</summary>
    public MenuBox Notice { get; init; }
    /// <summary>The first page tab.</summary>
    public MenuBox FirstTab { get; init; }
    /// <summary>The horizontal distance between two tabs.</summary>
    public int TabStep { get; init; }
    /// <summary>The settings menu's first label box.</summary>
    public MenuBox FirstLabel { get; init; }
    /// <summary>Its first value box.</summary>
    public MenuBox FirstValue { get; init; }
    /// <summary>Its first down-arrow box.</summary>
    public MenuBox FirstDecrease { get; init; }
    /// <summary>Its first up-arrow box.</summary>
    public MenuBox FirstIncrease { get; init; }
    /// <summary>The vertical distance between two rows of the same page.</summary>
    public int RowStep { get; init; }
    /// <summary>The first button box.</summary>
    public MenuBox FirstButton { get; init; }
    /// <summary>The distance between two of the buttons' boxes.</summary>
    public int ButtonStep { get; init; }

    /// <summary>The original's menu layout: the list menus' title/item/notice/tab boxes and the
    /// settings menu's rows and buttons.</summary>
    public MenuLayout()
    {
        Title = new(120, 60, 519, 100);
        FirstItem = new(200, 140, 439, 171);
        ItemStep = 44;
        Notice = new(20, 440, 619, 459);
        FirstTab = new(14, 14, 110, 40);
        TabStep = 103;
        FirstLabel = new(20, 60, 289, 83);
        FirstValue = new(296, 60, 539, 83);
        FirstDecrease = new(546, 60, 579, 83);
        FirstIncrease = new(586, 60, 619, 83);
        RowStep = 28;
        FirstButton = new(130, 404, 249, 431);
        ButtonStep = 130;
    }
}

/// <summary>
/// The runner's menu faces: every menu's text and active areas, in the original's
/// pixel coordinates, ready to be laid onto a screen surface.
/// </summary>
public sealed class MenuScreens
{
    public MenuLayout Layout { get; }
    public static MenuScreens Default { get; } = new(new MenuLayout());

    public MenuScreens(MenuLayout layout)
    {
        Layout = layout;
    }
    /// <summary>A list menu built as a screen: its title, its items and its notice line.</summary>
    public ScreenLayout Build(ListMenu menu)
    {
        List<ScreenElement> elements =
        [
            Text(Layout.Title.At(0, 0, 0), menu.Title)
        ];
        for (int i = 0; i < menu.Items.Count; i++)
        {
            MenuItem item = menu.Items[i];
            ScreenArea area = Layout.FirstItem.At(i, 0, Layout.ItemStep);
            // A disabled item is laid as plain text and carries neither its command nor the
            // selection mark.
            elements.Add(item.Enabled
                ? new ScreenElement((int)item.Command, 0, area, ScreenElementKind.Button, item.Label, i == menu.Selected)
                : Text(area, item.Label));
        }
        elements.Add(Text(Layout.Notice.At(0, 0, 0), menu.Notice));
        return new ScreenLayout(elements);
    }
    public ScreenLayout Build(SettingsMenu menu)
    {
        List<ScreenElement> elements = [];
        // The tabs across row one: a row of many tabs is narrowed so it fits the screen's width.
        int pages = SettingRows.Pages.Count;
        // With the default boxes the tabs may span 640 − 28 = 612 pixels. Seven pages, for
        // example, get a pitch of 612 / 7 = 87 instead of 103.
        int tabStep = Math.Min(Layout.TabStep, (640 - 2 * Layout.FirstTab.Left) / pages);
        // The first tab loses as much width as the pitch lost, 110 − 103 + 87 = 94, so
        // neighbouring tabs keep their gap. It never grows wider than the original.
        MenuBox tabFirst = Layout.FirstTab with { Right = Math.Min(Layout.FirstTab.Right, Layout.FirstTab.Right - Layout.TabStep + tabStep) };
        for (int i = 0; i < pages; i++)
        {
            elements.Add(new ScreenElement(10, i, tabFirst.At(i, tabStep, 0),
                ScreenElementKind.Button, SettingRows.Pages[i], i == menu.Page));
        }
        // The rows: one column while they fit the original's run of boxes, two once they do not.
        IReadOnlyList<SettingRow> rows = menu.Rows;
        (int columns, int perColumn, int step) = Columns(rows.Count);
        for (int i = 0; i < rows.Count; i++)
        {
            SettingRow row = rows[i];
            // The null check keeps an unset binding from matching every row that has no key
            // action.
            string value = menu.Binding == row.KeyAction && row.KeyAction != null ? "press a key..." : row.Value(menu.Draft);
            bool selected = i == menu.Selected;
            (ScreenArea label, ScreenArea valueArea, ScreenArea decrease, ScreenArea increase) = RowBoxes(i / perColumn, columns, i % perColumn, step);
            elements.Add(new ScreenElement(11, i, label, ScreenElementKind.Button, row.Label + (row.Restart ? " *" : ""), selected));
            elements.Add(new ScreenElement(13, i, valueArea, ScreenElementKind.Button, value, selected));
            // Key rows show "def" and "set" where other rows show arrows. Neither arrow box is
            // ever drawn selected.
            elements.Add(new ScreenElement(12, i, decrease, ScreenElementKind.Button, row.KeyAction == null ? "<" : "def", false));
            elements.Add(new ScreenElement(13, i, increase, ScreenElementKind.Button, row.KeyAction == null ? ">" : "set", false));
        }
        // The buttons, in a row below the settings.
        for (int i = 0; i < SettingsMenu.Buttons.Count; i++)
        {
            MenuCommand command = SettingsMenu.Buttons[i];
            ScreenArea button = Layout.FirstButton.At(i, Layout.ButtonStep, 0);
            // The selection index runs on past the rows into the buttons, so button i is selected
            // at rows.Count + i.
            elements.Add(new ScreenElement((int)command, 0, button,
                ScreenElementKind.Button, command.ToString(),
                menu.Selected == rows.Count + i));
        }
        elements.Add(Text(Layout.Notice.At(0, 0, 0), menu.Line));
        return new ScreenLayout(elements);
    }
    /// <returns><c>(1, rows, <see cref="MenuLayout.RowStep" />)</c> when the rows fit the original's run of
    /// boxes — from the first label box to the buttons box — and <c>(2, (rows+1)/2, a
    /// pitch that fits)</c> otherwise.</returns>
    private (int Columns, int PerColumn, int Step) Columns(int rows)
    {
        // The rows may fill from the first label's top to the buttons' top: 404 − 60 = 344 pixels,
        // so twelve rows of 28 fit in one column and thirteen do not.
        int run = Layout.FirstButton.Top - Layout.FirstLabel.Top;
        if (rows * Layout.RowStep <= run)
        {
            // This is kept at least one, because each row's column and place are found by dividing
            // by it.
            return (1, Math.Max(1, rows), Layout.RowStep);
        }
        // An odd count puts the extra row in the first column: 13 rows give 7 and 6.
        int perColumn = (rows + 1) / 2;
        // The pitch only shrinks once a column holds more than twelve rows: 30 rows give 15 per
        // column and a pitch of 344 / 15 = 22.
        return (2, perColumn, Math.Min(Layout.RowStep, run / perColumn));
    }
    /// <returns>Row <paramref name="row" />'s four boxes in <paramref name="column" />: the
    /// original's four one-column boxes moved down the stack, or four half-width ones side by
    /// side. A pitch under the label's height shrinks the boxes so they never overlap.</returns>
    private (ScreenArea Label, ScreenArea Value, ScreenArea Decrease, ScreenArea Increase) RowBoxes(
        int column, int columns, int row, int step)
    {
        (MenuBox label, MenuBox value, MenuBox decrease, MenuBox increase) = (
            Layout.FirstLabel, Layout.FirstValue, Layout.FirstDecrease, Layout.FirstIncrease);
        int gap = Layout.RowStep - (label.Bottom - label.Top + 1);
        // Rows keep the original gap of 28 − 24 = 4 pixels, so a tighter pitch shrinks the boxes
        // instead: a pitch of 22 gives boxes 18 high.
        int height = Math.Min(label.Bottom - label.Top + 1, step - gap);
        ScreenArea Moved(MenuBox box) => new(box.Left,
            box.Top + row * step, box.Right, box.Top + row * step + height - 1);
        ScreenArea Box(int from, int to) => new(from, label.Top + row * step, to, label.Top + row * step + height - 1);
        if (columns == 1)
        {
            return (Moved(label), Moved(value), Moved(decrease), Moved(increase));
        }
        // Two columns, between the rows' left edge and their right edge.
        int width = (increase.Right - label.Left + 1 - 4 - 6) / 2;
        int left = label.Left + column * (width + 10);
        // The label and value split what is left after two 24-pixel arrows and three 4-pixel gaps:
        // (295 − 48 − 12) / 2 = 117.
        int spare = (width - 48 - 12) / 2;
        // For column zero this gives label 20–136, value 141–258, down arrow 263–286 and up arrow
        // 291–314, each 4 pixels apart. Column one starts at 325 and ends at 619.
        int valueLeft = left + spare + 4, valueRight = left + width - 48 - 4;
        return (Box(left, valueLeft - 4 - 1), Box(valueLeft, valueRight - 4 - 1),
            Box(valueRight, valueRight + 24 - 1), Box(left + width - 24, left + width - 1));
    }
    /// <summary>Which command the element at <paramref name="x" />,<paramref name="y" /> does,
    /// and its argument, if any.</summary>
    public static (MenuCommand Command, int Argument) Pick(ScreenLayout screen, int x, int y)
    {
        // A point on no element gives None with argument 0.
        ScreenElement? element = screen.Field(screen.FieldAt(x, y));
        return element is null ? (MenuCommand.None, 0) : ((MenuCommand)element.Command, element.Argument);
    }
    private static ScreenElement Text(ScreenArea area, string text)
        => new(0, 0, area, ScreenElementKind.Text, text, false);
}
/// <summary>
/// The menus' screen frames, built on demand; the last one shown is kept for hit-testing.
/// </summary>
public sealed class MenuFrames
{
    public MenuFrames(MenuScreens screens)
    {
        this.screens = screens;
        _buffer = new ScreenFrameBuffer(160, 4096);
        _shown = ScreenLayout.Empty;
    }

    public HostApi.ScreenFrame Frame(ListMenu menu) => Shown(screens.Build(menu));
    public HostApi.ScreenFrame Frame(SettingsMenu menu) => Shown(screens.Build(menu));

    /// <returns>The command the element at <paramref name="x" />,<paramref name="y" /> of the last
    /// frame does, and its argument, if any.</returns>
    public (MenuCommand Command, int Argument) Pick(int x, int y) => MenuScreens.Pick(_shown, x, y);

    private HostApi.ScreenFrame Shown(ScreenLayout layout)
    {
        // This is stored before the frame is made, so Pick tests the same layout as the frame last
        // returned.
        _shown = layout;
        return _buffer.Frame(ScreenKind.Menu, 0, 0, layout.Elements);
    }

    private readonly ScreenFrameBuffer _buffer;
    private ScreenLayout _shown;
    private MenuScreens screens;
}
/// <summary>
/// The settings as the walk's rules, and back.
/// </summary>
public static class SettingsToWalk
{
    /// <summary>Sets the game's rule options from the settings.</summary>
    public static void ApplyTo(this GameSettings settings, QUAVIRA.Runner.Walk.WalkGame game)
    {
        game.Options = settings.Rules();
    }
    /// <summary>The settings with the view distance and the mouse's up/down walking taken from the
    /// options the game is playing; the settings as they stand when there are none.</summary>
    public static GameSettings AsPlayed(this GameSettings settings, WalkGame game)
    {
        RuleOptions? played = game?.Options;
        // A negative view slider counts as no played options, and the settings come back
        // unchanged.
        if (played is null || played.ViewSlider < 0)
        {
            return settings;
        }
        // Any nonzero TurnsWithY counts as up/down walking.
        return settings with { Gameplay = settings.Gameplay with { ViewDistance = played.ViewSlider }, Mouse = settings.Mouse with { UpDownWalks = played.Mouse.TurnsWithY != 0 } };
    }
}
/// <summary>
/// The main menu's load screen: the walk's save/load screen in loading mode, with its texts read
/// from <c>D6STRING.DAT</c> when the game files have it and left blank otherwise.
/// </summary>
public sealed class MenuLoadScreen
{
    public const int Slots = 7;

    public MenuLoadScreen(ISaveFolder folder, QUAVIRA.Runner.Assets.IGameFiles files)
    {
        _folder = folder;
        // An absent D6STRING.DAT falls back to blank texts, never an error.
        SaveLoadTexts texts = files.Exists("D6STRING.DAT")
            ? SaveLoadTexts.From(QUAVIRA.Content.Text.TextReaders.ReadStrings(files.Read("D6STRING.DAT")))
            : new SaveLoadTexts("", "", "", ["", "", "", ""], [.. Enumerable.Repeat("", 12)]);
        // This screen only loads; any save request throws.
        WalkSave walkSave = new(folder, texts, (_, _) => throw new InvalidOperationException("the main menu's load screen saves nothing"));
        _screen = new SaveLoadScreen(true, new SaveLoadState(), walkSave, new ClassicSaveLoadLayout(), new ClassicRequestLayout(), texts, null);
    }
    /// <summary>Whether the screen shows a description, which escape closes.</summary>
    public bool TakesEscape => _screen.Description != null;
    /// <summary>The screen's face over the saved games.</summary>
    public PanelValues Values => ScreenValues.SaveLoad(_screen);
    public bool Closed => _screen.Closed;
    /// <summary>The bytes of the slot the player loaded, or none while the screen is open, when it
    /// closed without a load, or when no slot was chosen.</summary>
    public byte[]? Chosen
    {
        get
        {
            // A load needs the screen closed with result 0 and a chosen slot. Anything else yields
            // null.
            if (!_screen.Closed || _screen.Result != 0 || _screen.Chosen < 0)
            {
                return null;
            }
            return _folder.Read(_screen.Chosen);
        }
    }
    public ScreenFrame Turn(short x, short y, PointerButtons buttons, uint ms, TypedKeys typed)
    {
        _screen.Turn(new ScreenPointer(x, y, (ScreenButtons)buttons), (int)ms, typed.ToArray());
        // A pending question is shown ahead of a description, and either one is shown ahead of the
        // slot list.
        if (_screen.Question is { } question)
        {
            return _frame.Frame(ScreenKind.Request, 0, _screen.State.Slot, question.Layout.Elements);
        }
        if (_screen.Description is { } description)
        {
            return _frame.Frame(ScreenKind.Request, 1, _screen.State.Slot, description.Layout.Elements);
        }
        return _frame.Frame(ScreenKind.SaveLoad, 1, _screen.State.Slot, _screen.Layout.Elements);
    }

    private readonly SaveLoadScreen _screen;
    private readonly ISaveFolder _folder;
    private readonly ScreenFrameBuffer _frame = new(160, 4096);
}
