using QUAVIRA.Core.Automap;
using QUAVIRA.Core.Sound;

namespace QUAVIRA.Core.Screens;

/// <summary>
/// The map book in the sheet. Drawing, scrolling, the six buttons and placing, labelling, moving and deleting markers. A marker that does
/// not fit on the part plays a sound, or calls the warning it was given instead.
///
/// <see cref="Turn"/> is one frame. It counts down the panel and the buttons, reads the pointer through the sheet layout, runs a deed that is
/// waiting, types into a marker or scrolls, reads the fields under the pointer, handles pressing and dragging in the map window, and blinks
/// the cursor at 200 ms.
/// </summary>
public sealed class MapBook : ISheetBook
{
    /// <summary>How many buttons it has. Zoom in, zoom out, the three colours and the skull.</summary>
    public const int Buttons = 6;

    private const int ZoomIn = 0;
    private const int ZoomOut = 1;
    /// <summary>
    /// The colours are buttons Red to Skull - 1 (2, 3 and 4), and every loop from Red to below
    /// Skull relies on them sitting between these two.
    /// </summary>
    private const int Red = 2;
    private const int Skull = 5;

    /// <summary>How long a button that is not a colour stays down.</summary>
    private const int PressMs = 200;

    /// <summary>The longest text a marker holds.</summary>
    private const int MostText = 255;

    /// <summary>How long the cursor stays on and off.</summary>
    private const int CursorMs = 200;

    /// <summary>How far it can be zoomed in and out.</summary>
    private const float LeastScale = 1f / 8f;

    private const float MostScale = 4f;

    private readonly int _member;
    private readonly ISheetParty _party;
    private readonly SheetPanel _panel;
    private readonly ISheetLayout _layout;
    private readonly LevelAutomap? _map;
    private readonly SoundCues? _sounds;
    private readonly Action? _fullWarning;

    /// <summary>
    /// Where the last press was. A move to exactly this point does not drag, so a click on a marker
    /// leaves it where it was.
    /// </summary>
    private (int X, int Y) _downAt;
    /// <summary>
    /// 0 hides the cursor, -1 starts it shown on the next blink, and 1 keeps it blinking.
    /// </summary>
    private int _cursor;
    private int _cursorTimer;

    /// <summary>How long each button has to go before it comes up.</summary>
    private readonly int[] _press = new int[Buttons];

    /// <summary>
    /// Starts true so the first press in the window counts. It goes false until the pointer is let
    /// go, so a held button acts once.
    /// </summary>
    private bool _released = true;

    public ScreenLayout Layout { get; private set; } = ScreenLayout.Empty;

    /// <summary>The marker it is showing, after a new one is made or an existing one is clicked. -1 if none.</summary>
    public int Selected { get; private set; } = -1;

    /// <summary>The text it is showing, whether the marker had it or you are typing at one.</summary>
    public string Text { get; private set; } = "";

    /// <summary>Whether each button is down.</summary>
    public bool[] ButtonDown { get; } = new bool[Buttons];

    public MapKeys Keys { get; set; } = new(false, false, false, false, System.Array.Empty<byte>());

    /// <summary>
    /// <paramref name="member"/> is its place under the sheet.
    ///
    /// <paramref name="map"/> is the level's automap, or <c>null</c> when there is none. <paramref name="ground"/> is the party's place
    /// (its feet), and <paramref name="sounds"/> gives the cue when a marker does not fit, unless <paramref name="fullWarning"/> is given.
    /// </summary>
    public MapBook(
        int member,
        ISheetParty party,
        SheetPanel panel,
        ISheetLayout layout,
        LevelAutomap? map,
        Vec3? ground,
        SoundCues? sounds,
        Action? fullWarning = null)
    {
        _fullWarning = fullWarning;
        _member = member;
        _party = party;
        _panel = panel;
        _layout = layout;
        _map = map;
        _sounds = sounds;

        // Taken once here, so the page keeps drawing this part until it is made again.
        Part = map?.CurrentPart;
        if (Part != null)
        {
            // Where the viewer was left.
            (CentreX, CentreY) = (map!.ViewX, map.ViewY);
        }
        // The viewer's zoom, which the automap keeps.
        Scale = map?.ViewScale ?? 1f;

        // Puts the automap on the party's place.
        map?.Move(ground ?? default);

        // Worked out once, so it does not follow the party while the page is open.
        PlayerAt = Part != null && ground.HasValue ? MapPlace(Part, ground.Value) : (0, 0);
    }

    public SheetBook Book => SheetBook.Map;

    public int Member => _member;

    public SheetPick LastPick { get; private set; }

    /// <summary>The part of the level map being drawn.</summary>
    public AutomapPart? Part { get; }

    /// <summary>How many automap points one pixel of the window covers.</summary>
    public float Scale { get; private set; }

    /// <summary>Where the picture is centred, in automap points.</summary>
    public int CentreX { get; private set; }

    public int CentreY { get; private set; }

    /// <summary>Where the party is, on the part being drawn. (0, 0) when there is no part or no place.</summary>
    public (int X, int Y) PlayerAt { get; }

    public MapMode Mode { get; private set; }

    /// <summary>Which colour a new marker is drawn in while red, green or blue is being placed (0, 1 or 2).</summary>
    public int Colour { get; private set; }

    /// <summary>Whether the cursor is drawn right now.</summary>
    public bool CursorShown { get; private set; }

    /// <summary>What part of the map is being drawn, in automap points: the window's size times the scale, chopped, centred on the
    /// centre.</summary>
    public ScreenArea Source
    {
        get
        {
            // The window is 223 by 195. At scale 2 with the centre at (1000, 1000), that gives 446
            // by 390, from (777, 805) to (1223, 1195).
            int width = X87.Chop((Window.Right - Window.Left) * (double)Scale);
            int height = X87.Chop((Window.Bottom - Window.Top) * (double)Scale);
            int top = CentreY - height / 2;
            int left = CentreX - width / 2;
            return new ScreenArea(left, top, left + width, top + height);
        }
    }

    /// <summary>The size of <see cref="Source"/> with each half taken either side of the centre, which is not <see cref="Source"/> back
    /// when the width or height is odd.</summary>
    public ScreenArea DrawnSource
    {
        get
        {
            ScreenArea source = Source;
            int width = source.Right - source.Left, height = source.Bottom - source.Top;
            // At scale 1, a width of 223 gives 111 either side, so from a centre of 1000 this ends
            // at 1111 where Source ends at 1112.
            return new ScreenArea(CentreX - width / 2, CentreY - height / 2, CentreX + width / 2, CentreY + height / 2);
        }
    }

    /// <summary>The window the map is drawn into, where the part is.</summary>
    public static ScreenArea Window { get; } = new(119, 153, 342, 348);

    /// <summary>Where the text of a marker is shown and typed.</summary>
    public static ScreenArea NoteBox { get; } = new(394, 173, 527, 356);

    public SheetTurn Turn(ScreenPointer pointer, int elapsedMs)
    {
        // Counted down before the layout is built, so a button whose time ran out this frame is
        // already drawn up.
        _panel.CountDown(elapsedMs);
        CountDownButtons(elapsedMs);

        // The picks are taken off this frame's geometry the same as every other page.
        var fields = new List<ScreenElement>();
        _layout.PartyFields(fields, _party, _member);
        _layout.MapButtons(fields, ButtonDown);
        _layout.BookFields(fields, _party, _member, _panel, Book);
        Layout = new ScreenLayout(fields);
        LastPick = _layout.Pick(Layout, pointer);

        // Runs before the waiting deed, so the cursor keeps blinking while the deed holds
        // everything else back.
        Blink(elapsedMs);

        // A waiting deed is the whole thing until it is done.
        if (_panel.WaitingDeed(_member, elapsedMs) is { } waiting)
        {
            return waiting;
        }

        // While a marker is being typed at, the keys type rather than scroll.
        if (Mode == MapMode.Editing)
        {
            // Runs even when the pointer is over a field, so typing goes on while the pointer is
            // on the buttons.
            Type(Keys.Typed);
        }
        else
        {
            Scroll(Keys, pointer, elapsedMs);
        }

        // A field under the pointer takes the input before the map window.
        if (LastPick.Field != 0)
        {
            // Returning here skips the press and release tracking. A let-go over a field is only
            // seen on a later frame away from the fields, and a drag does not follow the pointer
            // across a field.
            return FieldInput(pointer);
        }

        // The map window acts on a press once, until the pointer is let go.
        if (pointer.Clicked || pointer.Held)
        {
            if (_released)
            {
                _released = false;
                MouseDown(pointer.X, pointer.Y);
            }
        }
        else if (!_released)
        {
            _released = true;
            Mode = AfterRelease(Mode);
        }

        // Called every frame, held or not. It does nothing unless a marker is being dragged.
        MouseMove(pointer.X, pointer.Y);
        return SheetTurn.Stay;
    }

    /// <summary>The release, which only stops dragging.</summary>
    public static MapMode AfterRelease(MapMode mode) => mode == MapMode.Dragging ? MapMode.Normal : mode;

    private SheetTurn FieldInput(ScreenPointer pointer)
    {
        // A click on a field stops typing at a marker, and a click on one of the book's buttons presses it.
        if (pointer.Clicked)
        {
            if (Mode == MapMode.Editing)
            {
                // Leaving it wherever it got to.
                EndTyping();
            }

            // Any click on a field also ends placing and dragging, not only typing.
            Mode = MapMode.Normal;
            if (LastPick.Command == SheetCommand.BookElement)
            {
                _sounds?.Play(23);
                Press(LastPick.Argument);
                return SheetTurn.Stay;
            }
        }

        // A book button was handled above on a click. Without a click it does nothing, while every
        // other field goes to the panel, clicked or not.
        if (LastPick.Command != SheetCommand.BookElement)
        {
            SheetTurn? turn = _panel.Command(Book, _member, LastPick, pointer);
            // The panel giving nothing means the page stays.
            return turn ?? SheetTurn.Stay;
        }

        return SheetTurn.Stay;
    }

    /// <summary>A button, which does what it is labelled for without the pointer being let go.</summary>
    private void Press(int button)
    {
        switch (button)
        {
            case ZoomIn:
                // Half, unless it is already as far in as it goes.
                Scale = Scale >= LeastScale ? Scale * 0.5f : Scale;
                Hold(button);
                break;
            case ZoomOut:
                Scale = Scale <= MostScale ? Scale * 2f : Scale;
                Hold(button);
                break;
            case Skull:
                // The skull puts the colour buttons up, so a new click on the map does not place
                // in the old colour's look.
                for (int i = Red; i < Skull; i++)
                {
                    ButtonDown[i] = false;
                }

                Hold(button);
                // The selected marker is deleted, and nothing when none is.
                if (Selected >= 0)
                {
                    Part?.DeleteMarker(Selected);
                    Selected = -1;
                    Text = "";
                }

                break;
            // Buttons 2, 3 and 4 become colours 0, 1 and 2.
            default:
                // A colour puts it into placing that colour.
                ChooseColour(button - Red);
                break;
        }

        // The automap keeps how big it is drawn for next time.
        if (_map != null)
        {
            _map.ViewScale = Scale;
        }
    }

    private void Hold(int button)
    {
        ButtonDown[button] = true;
        _press[button] = PressMs;
    }

    private void CountDownButtons(int elapsedMs)
    {
        for (int i = 0; i < Buttons; i++)
        {
            if (_press[i] == 0)
            {
                continue;
            }

            // Clamped at 0, so a long frame cannot leave a negative time. The test below reads as
            // i < Red or i == Skull. A colour never gets a time from Hold, so it stays at 0 and is
            // skipped.
            _press[i] = _press[i] > elapsedMs ? _press[i] - elapsedMs : 0;
            // A colour is put up by placing a marker in it, not by its time running out.
            if (_press[i] == 0 && i is < Red or Skull)
            {
                ButtonDown[i] = false;
            }
        }
    }

    private void ChooseColour(int colour)
    {
        Selected = -1;
        Text = "";
        Colour = colour;
        // Anything but 0 or 1 places blue.
        Mode = colour switch { 0 => MapMode.PlacingRed, 1 => MapMode.PlacingGreen, _ => MapMode.PlacingBlue };
        for (int i = 0; i < 3; i++)
        {
            // Only the chosen colour is shown down.
            ButtonDown[Red + i] = i == colour;
        }

        ButtonDown[Skull] = false;
    }

    /// <summary>
    /// Moving the map: the up, down, left and right keys do it while they are held, and so does holding a mouse button in the outer
    /// quarter of the window on that side.
    /// </summary>
    private void Scroll(MapKeys keys, ScreenPointer pointer, int elapsedMs)
    {
        bool up = keys.Up, down = keys.Down, left = keys.Left, right = keys.Right;
        const ScreenButtons held = ScreenButtons.LeftHeld | ScreenButtons.RightHeld;
        if ((pointer.Buttons & held) != 0 && InWindow(pointer.X, pointer.Y))
        {
            // A quarter of the width is 223 >> 2 = 55. With Window.Left at 119, x = 130 gives 0
            // (left) and x = 300 gives 3 (right). Keys and the pointer are or-ed, so either one
            // scrolls.
            int across = (pointer.X - Window.Left) / ((Window.Right - Window.Left) >> 2);
            int down4 = (pointer.Y - Window.Top) / ((Window.Bottom - Window.Top) >> 2);
            left |= across == 0;
            right |= across == 3;
            up |= down4 == 0;
            down |= down4 == 3;
        }

        // At scale 2, a 50 ms frame moves 2 * 16 * 50 * 0.01 = 16 points. Each move is chopped on
        // its own.
        double amount = Scale * 16d * elapsedMs * 0.01f; // 16 points every 100 ms at scale 1.
        CentreY = up ? X87.Chop(CentreY - amount) : CentreY;
        CentreY = down ? X87.Chop(CentreY + amount) : CentreY;
        CentreX = left ? X87.Chop(CentreX - amount) : CentreX;
        CentreX = right ? X87.Chop(CentreX + amount) : CentreX;
    }

    /// <summary>What is typed into a marker: backspace takes a letter off, return ends typing, and anything else is added.</summary>
    private void Type(IReadOnlyList<byte> typed)
    {
        // Each byte becomes one char, whatever it is.
        foreach (byte c in typed)
        {
            if (c == '\b')
            {
                Text = Text.Length > 0 ? Text[..^1] : Text;
                continue;
            }

            if (c == '\r')
            {
                EndTyping();
                Mode = MapMode.Normal;
                // Bytes after the return in the same frame are dropped, not typed into the next
                // marker.
                break;
            }

            // Letters past 255 are dropped without a sound. Backspace still works.
            if (Text.Length < MostText)
            {
                Text += (char)c;
            }
        }
    }

    /// <summary>Stops typing, and puts what was typed on the marker that was being typed into.</summary>
    private void EndTyping()
    {
        if (Selected >= 0)
        {
            Part?.EditMarker(Selected, Text);
        }

        // 0 makes the next blink hide the cursor.
        _cursor = 0;
    }

    private void MouseDown(int x, int y)
    {
        // Recorded for every press, in the window or not.
        _downAt = (x, y);
        if (InWindow(x, y))
        {
            (int mapX, int mapY) = ScreenToMap(x, y);
            // A press that maps off the part does nothing, whatever the mode.
            if (Part is not null && AutomapPart.ValidPoint(mapX, mapY, Part.Width, Part.Height))
            {
                if (Mode is MapMode.PlacingRed or MapMode.PlacingGreen or MapMode.PlacingBlue)
                {
                    // A negative result means it was not placed. Selected then holds that negative
                    // value, which every check here treats as none.
                    Selected = Part.AddMarker(mapX, mapY, Colour, "");
                    if (Selected < 0)
                    {
                        Warn();
                    }
                    else
                    {
                        Mode = MapMode.Editing;
                        Text = "";
                        // Restarts the blink with the cursor shown.
                        _cursor = -1;
                    }

                    for (int i = Red; i < Skull; i++)
                    {
                        ButtonDown[i] = false;
                    }

                    return;
                }

                // A press on empty map leaves the selection and its text as they were.
                int marker = Part.MarkerAt(mapX, mapY);
                if (marker >= 0)
                {
                    if (Mode == MapMode.Editing)
                    {
                        // What was typed stays on the marker it was typed into.
                        EndTyping();
                    }

                    // The marker's own text is shown at once, and typing later starts from it.
                    Text = Part.MarkerSlots[marker].Text;
                    Mode = MapMode.Dragging;
                    Selected = marker;
                    for (int i = Red; i < Skull; i++)
                    {
                        ButtonDown[i] = false;
                    }
                }
            }
        }
        else if (Selected >= 0 && x >= NoteBox.Left && x < NoteBox.Right && y >= NoteBox.Top && y < NoteBox.Bottom)
        {
            // The text part of it, which starts editing it.
            Mode = MapMode.Editing;
            // Typing goes on from the marker's current text.
            _cursor = -1;
        }
    }

    private void Warn()
    {
        // A given warning replaces the sound entirely.
        if (_fullWarning is null)
        {
            _sounds?.Play(22);
        }
        else
        {
            _fullWarning();
        }
    }

    private void MouseMove(int x, int y)
    {
        // _downAt is not moved on, so coming back to exactly the press point skips that frame too.
        if (Mode != MapMode.Dragging || Selected < 0 || (x == _downAt.X && y == _downAt.Y))
        {
            return;
        }

        (int mapX, int mapY) = ScreenToMap(x, y);
        if (Part is not null && AutomapPart.ValidPoint(mapX, mapY, Part.Width, Part.Height))
        {
            // The marker moves to wherever the pointer maps, with no offset kept from where it was
            // grabbed.
            Part.MoveMarker(Selected, mapX, mapY);
        }
        else
        {
            // A marker cannot be put off the part it is on, so dragging it off puts it down where it is.
            Mode = MapMode.Normal;
        }
    }

    private void Blink(int elapsedMs)
    {
        if (_cursor == 0)
        {
            CursorShown = false;
            return;
        }

        // A restart sets the timer and then takes this frame off it too.
        int timer = _cursorTimer;
        if (_cursor == -1)
        {
            // Starts with the cursor shown, and the blink timed from there.
            timer = CursorMs;
            CursorShown = true;
            _cursor = 1;
        }

        // The whole 200 ms restarts on each change, with the leftover dropped. With 16 ms frames
        // it stays 12 frames at 200 → 8, then flips on the 13th.
        if (timer > elapsedMs)
        {
            _cursorTimer = timer - elapsedMs;
        }
        else
        {
            CursorShown = !CursorShown;
            _cursorTimer = CursorMs;
        }
    }

    private static bool InWindow(int x, int y) =>
        x >= Window.Left && x < Window.Right && y >= Window.Top && y < Window.Bottom;

    /// <summary>Which part of the map a point in the window is, going back the way the map was drawn.</summary>
    public (int X, int Y) ScreenToMap(int x, int y)
    {
        // The scale is the window over the source it drew, however the source came out rounded.
        ScreenArea source = Source;
        // At scale 2, 223 / 446 gives 0.5, so a pointer 100 pixels into the window is 200 points
        // past source.Left.
        double xScale = (double)(Window.Right - Window.Left) / (source.Right - source.Left);
        double yScale = (double)(Window.Bottom - Window.Top) / (source.Bottom - source.Top);
        return (source.Left + X87.Chop((x - Window.Left) / xScale), source.Top + X87.Chop((y - Window.Top) / yScale));
    }

    /// <summary>
    /// Where a map point appears in the window, which is how a marker and the party are drawn: the point's place in the source scaled to
    /// the window and chopped, then half a scaled point added and chopped again.
    /// </summary>
    public (int X, int Y) MapToScreen(int x, int y, ScreenArea source)
    {
        double xScale = (double)(Window.Right - Window.Left) / (source.Right - source.Left);
        double yScale = (double)(Window.Bottom - Window.Top) / (source.Bottom - source.Top);
        // Takes the source as a parameter, so Source and DrawnSource can each be passed. The two
        // chops and the half point mean it does not exactly undo ScreenToMap.
        return (
            Window.Left + X87.Chop(0.5 * xScale + X87.Chop((x - source.Left) * xScale)),
            Window.Top + X87.Chop(0.5 * yScale + X87.Chop((y - source.Top) * yScale)));
    }

    /// <summary>Where a place in the level is, on the part it is on, or its raw offsets from the part's corner when either is negative.</summary>
    public static (int X, int Y) MapPlace(AutomapPart part, Vec3 at)
    {
        // The ground plane is X and Z. A negative offset is given back unscaled and unflipped.
        int x = X87.Chop(at.X - part.Min.X), y = X87.Chop(at.Z - part.Min.Z);
        return x < 0 || y < 0
            ? (x, y)
            : (X87.Chop((double)part.Width / (part.Max.X - part.Min.X) * x),
                part.Height - X87.Chop((double)part.Height / (part.Max.Z - part.Min.Z) * y));
    }
}
