using System.Collections.Generic;
using System.Linq;

namespace QUAVIRA.Core.Screens
{
    /// <summary>
    /// A slider on one page of the classic Options Book: the bar it sits on, where its knob
    /// starts, and where its value box stands.
    /// </summary>
    public sealed record OptionsSlider(
        int Page,                   // book page that shows it
        int Y,                      // the bar across the screen
        int Left,                   // where the value moves between
        int BoxX, int BoxY,         // where its value box sits
        bool Tenths = false);       // shows "75" as "7.5", the Speed slider does

    /// <summary>
    /// One row of a key rebinding list.
    /// </summary>
    public sealed record OptionsKeyRow(
        int Screen,                 // PT_OPTIONS_KEYS_0..2
        int Action,                 // the context-specific binding id
        int Label,                  // string id
        int Y);
    /// <summary>
    /// The Options Book as laid out in classic mode: its tabs, buttons, sliders, drop lists and
    /// key rows, each a fixed area on the screen.
    /// </summary>
    public static class ClassicOptionsBook
    {
        /// <summary>
        /// Page numbers double as indices into Tabs, which holds one area per page, 0 to 4.
        /// </summary>
        public const int SoundPage = 0, GraphicsPage = 1, GamePage = 2, KeyboardPage = 3, OurPage = 4;
        /// <summary>
        /// The first page is the Game page (2), not page 0.
        /// </summary>
        public const int FirstPage = GamePage;
        public const int PageX = 100, PageY = 0;

        /// <summary>"MUSIC", "EFFECTS", "Gamma", "Level", ...</summary>
        public const int ConfigStrings = 4000;
        /// <summary>"FORWARDS" ... "SELECT".</summary>
        public const int KeyStrings = 4300;
        public const int InfoLine = 8518;                       // PINFO_CLASSIC_OPTIONS
        public const int ResetWarning = 4044, ResetQuestion = 4045;

        /// <summary>
        /// A knob is 17 by 20, so the knob's right edge sits 17 past its left.
        /// </summary>
        public const int KnobWidth = 17, KnobHeight = 20;
        /// <summary>
        /// SliderBoxWidth also sets the height of every tab and the size of the three 29 by 29
        /// balls, so changing it resizes those too.
        /// </summary>
        public const int SliderBoxWidth = 29, SliderBoxHeight = 16;             // the spin boxes
        public const int Arrow = 23;

        public const int RowHeight = 12;        // mouseGrid.HGrid
        public const int KeyBoxWidth = 140, KeyBoxHeight = 12;
        public const int Track = 96;
        public const int KeyX = 290;            // where actual keyboard keys start
        public const int KeyLabelX = 178;
        public const int ListLabelOffset = 80;  // the list's captions keep one width
        public const int LastKeyScreen = 2;     // PT_OPTIONS_KEYS_0..2

        /// <summary>
        /// The five tabs, each 104 wide and <see cref="SliderBoxWidth"/> high.
        /// </summary>
        public static IReadOnlyList<ScreenArea> Tabs { get; } = new[]
        {
            Box(127, 86, 104, SliderBoxWidth),
            Box(127, 54, 104, SliderBoxWidth),
            Box(258, 54, 104, SliderBoxWidth),
            Box(258, 86, 104, SliderBoxWidth),
            Box(410, 86, 104, SliderBoxWidth),
        };
        /// <summary>
        /// Box takes a width and height, so this ball covers 105..134 across and 342..371 down.
        /// </summary>
        public static ScreenArea ExitBall => Box(105, 342, SliderBoxWidth, SliderBoxWidth);
        public static ScreenArea DefaultsButton => Box(277, 346, 88, 22);
        /// <summary>The other command box that is not a ball on a page: Warning then Question.</summary>
        public static ScreenArea ResetButton => Box(418, 138, 88, 22);
        public static ScreenArea NextKeys => Box(455, 342, SliderBoxWidth, SliderBoxWidth);
        public static ScreenArea PreviousKeys => Box(415, 342, SliderBoxWidth, SliderBoxWidth);
        /// <summary>The dialog a rebinding is captured in.</summary>
        public static ScreenArea KeyDialog => Box(212, 189, 215, 128);
        /// <summary>One line under all of it.</summary>
        public static ScreenArea InfoBar => new(146, 455, 493, 470);

        /// <summary>
        /// The two mouse sliders carry BoxX -1 and BoxY 0 where the others give a value box
        /// position.
        /// </summary>
        public static IReadOnlyList<OptionsSlider> Sliders { get; } = new[]
        {
            // Sound
            new OptionsSlider(SoundPage, Y: 153, Left: 259, BoxX: 302, BoxY: 179),     // Music
            new OptionsSlider(SoundPage, Y: 216, Left: 150, BoxX: 192, BoxY: 242),     // Effects
            new OptionsSlider(SoundPage, Y: 290, Left: 152, BoxX: 194, BoxY: 316),     // Effects Channels
            new OptionsSlider(SoundPage, Y: 216, Left: 366, BoxX: 408, BoxY: 242),     // Ambient
            new OptionsSlider(SoundPage, Y: 291, Left: 367, BoxX: 409, BoxY: 317),     // Voices
            // Mouse
            new OptionsSlider(GraphicsPage, Y: 194, Left: 426, BoxX: -1, BoxY: 0),     // Sensitivity
            new OptionsSlider(GraphicsPage, Y: 272, Left: 426, BoxX: -1, BoxY: 0),     // Accuracy
            // Game
            new OptionsSlider(GamePage, Y: 303, Left: 395, BoxX: 438, BoxY: 327, Tenths: true), // Speed
        };

        /// <summary>
        /// The drop down lists, page by page, with where they stand and their choices.
        /// </summary>
        public static IReadOnlyList<(int Page, int Left, int Y, int[] Choices, bool Up)> DropLists { get; } = new[]
        {
            // Graphics
            (GraphicsPage, 434, 159, new[] { 1, 2 }, false),
            (GraphicsPage, 205, 160, new[] { 3, 4, 5 }, false),     // Resolution, Color bits, Driver
            (GraphicsPage, 205, 192, new[] { 6, 7, 46, 47 }, false), // Mip maps, Show objects, info, AGP texture
            (GraphicsPage, 205, 238, new[] { 8, 9 }, false),        // Fog, Filtering
            (GraphicsPage, 434, 239, new[] { 10, 11 }, false),      // Lighting, Flare
            (GraphicsPage, 205, 269, new[] { 12, 13, 14 }, false),  // Maximum shadows, View top down, Scrolling outside
            (GraphicsPage, 204, 316, new[] { 15, 16, 17, 18 }, true),   // Mip map detail
            (GraphicsPage, 434, 316, new[] { 19, 20, 21 }, true),       // Polygon detail
            // Game
            (GamePage, 233, 138, new[] { 22, 23, 24 }, false),      // Up and Down
            (GamePage, 233, 177, new[] { 25, 26, 27 }, false),      // Cursor keys: Default, First Person, QWERTY
            (GamePage, 233, 212, new[] { 28, 29, 30 }, false),      // View keys: Default, Studio, Power Cursor
            (GamePage, 233, 246, new[] { 31, 32, 33, 34 }, false),  // Preset: Forwards, Hover, Slide, Vehicle
            (GamePage, 466, 177, new[] { 35, 36 }, false),          // Mouse: Adjust View, Distances
            (GamePage, 466, 212, new[] { 37, 38 }, false),          // Character: Run, Stout
            // Keyboard
            (KeyboardPage, 230, 138, new[] { 39, 40 }, false),
            (KeyboardPage, 450, 138, new[] { 39, 40 }, false),
        };

        /// <summary>
        /// Set once by the static constructor: 12 rows on screen 0, 8 on screen 1 and 7 on screen
        /// 2, 27 in all, screens 0 to LastKeyScreen.
        /// </summary>
        public static IReadOnlyList<OptionsKeyRow> KeyRows { get; }

        static ClassicOptionsBook()
        {
            // One list per screen, one row per key, and the order the box wants them in
            var rows = new List<OptionsKeyRow>();
            // Y comes from the row's place in this list: the first at 166, then 14 apart, so the
            // twelfth lands at 166 + 14 * 11 = 320. Reordering entries moves rows.
            rows.AddRange(new[]
            {
                (0, 2), (1, 3), (2, 4), (3, 5), (4, 6), (5, 7), (6, 8), (7, 9), (8, 10), (9, 11), (10, 12), (12, 25),
            }.Select((r, i) => new OptionsKeyRow(0, r.Item1, r.Item2, 166 + 14 * i)));

            // The second screen places each row by hand
            rows.AddRange(new[]
            {
                (17, 22, 194), (18, 18, 138), (19, 19, 152), (20, 20, 166),
                (21, 23, 208), (22, 24, 222), (23, 21, 180), (24, 26, 236),
            }.Select(r => new OptionsKeyRow(1, r.Item1, r.Item2, r.Item3)));

            // Also placed by position, from 138: the fourth entry, action 25, sits at 180 and the
            // seventh at 222.
            rows.AddRange(new[]
            {
                (26, 28), (27, 29), (28, 30), (25, 27), (29, 31), (30, 32), (31, 33),
            }.Select((r, i) => new OptionsKeyRow(2, r.Item1, r.Item2, 138 + 14 * i)));

            // Wraps the list read-only; nothing else holds the list, so it can't change after
            // this.
            KeyRows = rows.AsReadOnly();
        }
        /// <summary>
        /// Clamps into least..most, both ends included: Within(5, 0, 2) is 2 and Within(-1, 0, 2)
        /// is 0. If least exceeds most it returns one of the bounds and does not throw.
        /// </summary>
        public static int Within(int value, int least, int most)
        {
            return value < least ? least : value > most ? most : value;
        }
        /// <summary>
        /// Turns a size into corners: Box(277, 346, 88, 22) gives (277, 346, 365, 368). InfoBar is
        /// built from corners directly.
        /// </summary>
        public static ScreenArea Box(int x, int y, int width, int height) => new(x, y, x + width, y + height);
    }
}
