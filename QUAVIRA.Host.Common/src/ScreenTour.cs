/*
 * Builds the named stops of a picture tour of the game: each TourStop pairs a captured frame with
 * the values, panels and pointer used to draw it, and most stops also carry a Turn callback that
 * advances the same game by one more step. The menu, options, front, load and creation stops drive
 * their screen objects directly with press-then-release Turn calls. The town stops go through
 * TownStop, which opens a fresh TownGame, reaches the hub, steers it, lets it settle and then
 * clicks. The walk-world stops go through Walked, which replays a frame-indexed list of WorldClick
 * inputs and hands the last output to WalkedStop. Options, Front and Creation reuse one screen
 * object across their stops, so those stops must be enumerated in order. Town and most walk stops
 * open a new game for each stop, so they do not depend on one another.
 */
using QUAVIRA.Runner.Assets;
using QUAVIRA.Runner.Menus;
using QUAVIRA.Runner.Screens;
using QUAVIRA.Runner.Walk;

namespace QUAVIRA.Host.Common;

/// <summary>
/// The generator's route through the game's pages: the menus and options, a new-character
/// creation, a town's hub and every building in it, and the walk world's sheets, level-ups,
/// fights, traps and talks.
/// </summary>
internal static class ScreenTour
{
    /// <summary>
    /// The elapsed time handed to the Turn and Frame calls this class makes itself. Continuation
    /// turns use the caller's ms instead. Settling for 300 turns therefore advances the game by 300
    /// × 45 = 13500 ms.
    /// </summary>
    private const uint TurnMs = 45;

    /// <summary>How many turns one page gets to draw its picture.</summary>
    private const int GreetingTurns = 300;

    /// <summary>How many turns a page gets after each click.</summary>
    private const int ClickTurns = 40;

    /// <summary>How many turns a creation page gets after each click.</summary>
    private const int CreationTurns = 45;

    /// <summary>The town hub is drawn with three members.</summary>
    private const int Members = 3;

    /// <summary>How many turns the guide overlay gets.</summary>
    private const int GuideTurns = 33;

    /// <summary>The left mouse button, pressed.</summary>
    private const HostApi.PointerButtons Left = HostApi.PointerButtons.LeftPressed | HostApi.PointerButtons.LeftHeld;

    /// <summary>The right mouse button, pressed.</summary>
    private const HostApi.PointerButtons Right = HostApi.PointerButtons.RightPressed | HostApi.PointerButtons.RightHeld;

    /// <summary>How many points the creation spends on one ability.</summary>
    private const int CreationPoints = 7;

    public const string LevelUpFixture = "levelup-game00.sav";

    public const string CasterLevelUpFixture = "levelup-caster-game00.sav";

    public const string ReadFixture = "read-game00.sav";

    /// <summary>
    /// Typed as text through HostApi.TypedKeys.Of in Walked. It is appended after a typed map name
    /// and sent alone to confirm a trade.
    /// </summary>
    private const string EnterKey = "\r";

    /// <summary>
    /// Passed to HurtTheParty before the party-wipe stop is captured.
    /// </summary>
    private const int WipeDamage = 30000;

    /// <summary>
    /// Skill count passed to LearnForTour in Scrolled, so that the skill lists are long enough for
    /// the wheel and the presses to move them.
    /// </summary>
    private const int LearnedSkills = 25;

    /// <summary>
    /// Trait count passed to LearnForTour beside LearnedSkills.
    /// </summary>
    private const int LearnedTraits = 15;

    /// <summary>The large left and right buttons of a building's page.</summary>
    private static readonly (short, short) LargeLeft = (27, 228), LargeRight = (72, 228);

    /// <summary>The small upper button at a building's left.</summary>
    private static readonly (short, short) SmallUpLeft = (17, 266);

    /// <summary>The small lower button at a building's left.</summary>
    private static readonly (short, short) SmallDownLeft = (17, 300);

    /// <summary>
    /// Clicked second in the three-click sequence Second, Pool, SmallDownLeft that the mage-guild
    /// stops in Town press after the building opens.
    /// </summary>
    private static readonly (short, short) Pool = (49, 300);

    /// <summary>
    /// The first click of the mage-guild sequence in Town.
    /// </summary>
    private static readonly (short, short) Second = (590, 120);

    /// <summary>The first offer in a shop's list.</summary>
    private static readonly (short, short) FirstOffer = (180, 328);

    /// <summary>The shop's Done button.</summary>
    private static readonly (short, short) Done = (81, 300);

    /// <summary>Each building's page state, by name.</summary>
    private static IReadOnlyList<(string Name, int State)> Buildings { get; } =
        [("tavern", 12), ("shipyard", 6), ("townhall", 5), ("pawnshop", 13), ("dojo", 11),
            ("magicshop", 10), ("temple", 8), ("armory", 7)];

    /// <summary>A placement beside the spider.</summary>
    public static IReadOnlyList<float> BesideTheSpider { get; } = [91970, 2200, 36300, 512];

    /// <summary>The main and in-game menus, then each settings page.</summary>
    public static IEnumerable<TourStop> Menus(GameSettings settings, MenuLayout layout)
    {
        // A single MenuFrames renders every menu stop here. Each stop is a still made by the
        // class-level Screen, with no Game and no Turn.
        MenuFrames frames = new(new MenuScreens(layout));
        yield return Screen("main", frames.Frame(ListMenu.Main(true, true, true)));
        yield return Screen("in-game", frames.Frame(ListMenu.InGame(true)));
        // One SettingsMenu serves all pages. The Tab command at the top of each pass selects the
        // page, so each frame shows only that page. The stop name joins the index and the
        // lowercased page title: a page titled Sound at index 1 would yield settings-1-sound.
        SettingsMenu menu = new(settings);
        for (int page = 0; page < SettingRows.Pages.Count; page++)
        {
            menu.Do(MenuCommand.Tab, page);
            yield return Screen($"settings-{page}-{SettingRows.Pages[page].ToLowerInvariant()}", frames.Frame(menu));
        }
    }

    /// <summary>The stops that are kept as pictures only.</summary>
    public static string[] PictureOnly => ["front-logo", "front-credits"];

    /// <summary>
    /// The options sheet, a page per column: Game, Sound, Graphics with its drop open,
    /// Keyboard with its pages and a key's dialog, Ours and the reset's question.
    /// </summary>
    public static IEnumerable<TourStop> Options(IGameFiles files)
    {
        // One OptionsScreen is shared by every stop below. Each click changes its state, so the
        // stops depend on the order in which they are taken.
        OptionsScreen book = new(new(), files, 2, 0, true);
        // The opening turn, with no buttons and no key, gives the Game column's frame.
        HostApi.ScreenFrame frame = book.Turn(0, 0, HostApi.PointerButtons.None, TurnMs, null);
        yield return Screen("options-game", frame);
        // ClickAt returns the release turn's frame, so the stop shows the page after the click at
        // (179, 100) has finished.
        yield return Screen("options-sound", ClickAt(179, 100));
        // The Graphics frame is kept so that the drop arrow's element can be located on it.
        frame = ClickAt(179, 68);
        yield return Screen("options-graphics", frame);
        (int x, int y) = Element(frame, "DropArrow", 1);
        // Clicking the centre of the DropArrow element with argument 1 gives the opened-list stop.
        yield return Screen("options-graphics-list", ClickAt(x, y));
        // A second click on the same arrow, with its frame dropped, comes before the Keyboard
        // click. The later stops start from the state this click leaves.
        ClickAt(x, y);
        frame = ClickAt(310, 100);
        yield return Screen("options-keyboard", frame);
        // The same point (469, 356) is clicked twice, and each click yields the next keyboard
        // page.
        yield return Screen("options-keyboard-2", ClickAt(469, 356));
        yield return Screen("options-keyboard-3", ClickAt(469, 356));
        // Two clicks at (429, 356): this one's frame is dropped, and the next one's frame is
        // searched for the KeyBox element with argument 0.
        ClickAt(429, 356);
        (int cx, int cy) = Element(ClickAt(429, 356), "KeyBox", 0);
        // Clicking that box's centre opens the key dialog shown by this stop.
        yield return Screen("options-keyboard-dialog", ClickAt(cx, cy));
        // Escape is sent with no buttons, and its frame is discarded before the Ours column is
        // clicked.
        book.Turn(0, 0, HostApi.PointerButtons.None, TurnMs, "Escape");
        yield return Screen("options-ours", ClickAt(462, 100));
        // An uncaptured click at (310, 68) comes before the reset-button click whose frame is the
        // warning stop.
        ClickAt(310, 68);
        yield return Screen("options-reset-warning", ClickAt(462, 149));

        // Shadows the class-level Screen so that each options stop carries book as its Game.
        TourStop Screen(string name, HostApi.ScreenFrame frame) =>
            new(name, frame, null, [], PanelValues.Empty, null) { Game = book };

        // One click takes two turns at the same point: first Left, which holds both the pressed
        // and the held flags, then a release with no buttons. Only the release frame is returned.
        HostApi.ScreenFrame ClickAt(int x, int y)
        {
            book.Turn((short)x, (short)y, Left, TurnMs, null);
            return book.Turn((short)x, (short)y, HostApi.PointerButtons.None, TurnMs, null);
        }

        // Finds the first element whose command maps to the given Options command name and whose
        // argument matches. First throws InvalidOperationException when no element matches, which
        // ends the enumeration.
        static (int X, int Y) Element(HostApi.ScreenFrame frame, string command, int argument)
        {
            HostApi.ScreenElement element = frame.ElementSpan.ToArray().First(e =>
                ScreenCommandNames.Of(HostApi.ScreenKind.Options, e.Command) == command && e.Argument == argument);
            // The centre comes from integer halving: Left 100 and Right 121 give X 110.
            return ((element.Left + element.Right) / 2, (element.Top + element.Bottom) / 2);
        }
    }

    /// <summary>The front screen: its logo, its menu, the start line hovered and pressed, and the credits.</summary>
    public static IEnumerable<TourStop> Front(IGameFiles files)
    {
        // Open may return null, and then Front yields no stops at all.
        FrontScreen front = FrontScreen.Open(files);
        if (front is null)
            yield break;
        (short X, short Y) start = (320, 300);
        // The logo stop comes from Logo() rather than from a Turn.
        yield return new TourStop("front-logo", front.Logo(), null, [], PanelValues.Empty, null) { Game = front };
        // The first menu turn has the pointer at (0, 0) and no buttons.
        yield return new TourStop("front-menu", front.Turn(0, 0, HostApi.PointerButtons.None, TurnMs, default),
            null, [], PanelValues.Empty, null) { Game = front };
        // The hover stop records the start point as its pointer.
        yield return new TourStop("front-menu-start", front.Turn(start.X, start.Y, HostApi.PointerButtons.None, TurnMs, default),
            null, [], PanelValues.Empty, start) { Game = front };
        // The press is a single Left turn with no release after it, so the stop shows the pressed
        // state.
        yield return new TourStop("front-menu-pressed", front.Turn(start.X, start.Y, Left, TurnMs, default),
            null, [], PanelValues.Empty, start) { Game = front };
        // Reopen runs before the credits sequence, on the same FrontScreen object that the earlier
        // stops hold as their Game.
        front.Reopen();
        // Press at (320, 360), then ClickTurns idle turns. With the captured turn at 162, the
        // credits stop is the 42nd turn after Reopen.
        front.Turn(320, 360, Left, TurnMs, default);
        for (int turn = 0; turn < ClickTurns; turn++)
            front.Turn(320, 360, HostApi.PointerButtons.None, TurnMs, default);
        yield return new TourStop("front-credits", front.Turn(320, 360, HostApi.PointerButtons.None, TurnMs, default),
            null, [], PanelValues.Empty, null) { Game = front };
    }

    /// <summary>The menu's load page with its first save picked.</summary>
    public static IEnumerable<TourStop> Load(IGameFiles files, ISaveFolder folder)
    {
        // The first save's row is clicked at (200, 48), and the release frame is captured.
        MenuLoadScreen load = new(folder, files);
        (short X, short Y) at = (200, 48);
        load.Turn(at.X, at.Y, Left, TurnMs, default);
        HostApi.ScreenFrame frame = load.Turn(at.X, at.Y, HostApi.PointerButtons.None, TurnMs, default);
        // Unlike the menu stops, this one carries the load screen's Values and the click point as
        // its pointer.
        yield return new TourStop("menu-load", frame, null, [], load.Values, at) { Game = load };
    }

    /// <summary>
    /// Builds a still stop with no Game and no Turn callback. Menus uses it.
    /// </summary>
    private static TourStop Screen(string name, HostApi.ScreenFrame frame) =>
        new(name, frame, null, [], PanelValues.Empty, null);

    /// <summary>
    /// The new-character creation: race, sex, likeness, role, abilities, skills, the typed
    /// name, the inn and the spells.
    /// </summary>
    public static IEnumerable<TourStop> Creation(IGameFiles files)
    {
        // The creation runs on a single NewGame. The lambda given to Begin does nothing, and every
        // stop below continues from the state the previous step left.
        NewGame game = NewGame.Begin(files, null, _ => { }, 1);
        // Every creation stop takes its models from this single ScreenModels, built on the town's
        // files.
        ScreenModels models = new(game.Town.Files);
        // frame is captured by Of and Click, which overwrite it. A stop with no pointer reuses
        // whatever frame the latest Click or typed byte left.
        HostApi.ScreenFrame frame = game.Turn(0, 0, HostApi.PointerButtons.None, TurnMs, []);
        // With a pointer, Of first turns twice with the pointer there and no buttons, so the stop
        // shows a hover without a click. Its Turn callback continues the same game through
        // CreationTurn.
        TourStop Of(string name, (short, short)? pointer)
        {
            if (pointer is { } p)
                frame = Wait(game, p, 2);
            return new TourStop(name, frame, null, [], ScreenValues.Town(game.Town) with { Models = models.Of(game.Town, 2025) }, pointer)
            { Game = game, Turn = ms => CreationTurn(name, game, models, pointer, ms) };
        }
        // A press turn followed by CreationTurns (45) idle turns at the same point. frame keeps
        // the last idle turn.
        void Click(short x, short y, HostApi.PointerButtons buttons = Left)
        {
            game.Turn(x, y, buttons, TurnMs, []);
            frame = Wait(game, (x, y), CreationTurns);
        }

        // Race, then sex.
        yield return Of("creation-race", null);
        // A hover on the first race, then a hover on the back button, both without clicking. The
        // click at 205 picks the race.
        yield return Of("creation-race-human", (161, 192));
        yield return Of("creation-race-back", (81, 300));
        Click(161, 192);
        yield return Of("creation-sex", null);
        yield return Of("creation-sex-male", (280, 244));
        Click(280, 244);

        // Likeness, role and abilities.
        yield return Of("creation-likeness", null);
        yield return Of("creation-likeness-first", (161, 192));
        Click(161, 192);
        yield return Of("creation-role", null);
        yield return Of("creation-role-warrior", (201, 244));
        Click(201, 244);
        yield return Of("creation-abilities", null);
        yield return Of("creation-abilities-will", (180, 233));
        // Seven presses at (180, 233), one per CreationPoints, each followed by 45 idle turns.
        for (int point = 0; point < CreationPoints; point++)
            Click(180, 233);
        // A hover on (81, 266), which the next click uses to move on from the abilities.
        yield return Of("creation-abilities-spent", (81, 266));

        // Skills, three rows learned.
        Click(81, 266);
        yield return Of("creation-skills", null);
        yield return Of("creation-skills-first", (175, 189));
        // Three rows, 17 pixels apart (189, 206 and 223), each clicked once.
        foreach (short bottom in new short[] { 189, 206, 223 })
            Click(175, bottom);

        // On to the name.
        Click(81, 266);
        // This stop follows the click at (81, 266) that moves on from the skills.
        yield return Of("creation-name", null);

        // The name, typed a byte a turn.
        foreach (byte @byte in System.Text.Encoding.Latin1.GetBytes("aldo"))
            frame = game.Turn(0, 0, HostApi.PointerButtons.None, TurnMs, [@byte]);
        // The name was typed one Latin-1 byte per turn with the pointer at (0, 0), so "aldo" takes
        // four turns, and frame holds the fourth.
        yield return Of("creation-name-typed", null);

        // The inn.
        Click(210, 314);
        // This stop follows one click at (210, 314).
        yield return Of("creation-inn-one-made", null);

        // The next member's look.
        Click(27, 228);
        // Four clicks set the next member's look after the click at LargeLeft.
        foreach ((short x, short y) in new (short, short)[] { (240, 192), (359, 244), (319, 244), (280, 244) })
            Click(x, y);

        // The points, spent a row at a time.
        foreach (short bottom in new short[] { 293, 199, 217, 235, 311, 329, 347, 253 })
            for (int point = 0; point < 3; point++)
                Click(180, bottom);
        // The loop above makes 8 rows × 3 = 24 presses, each followed by 45 turns, before this
        // click moves on to the spells.
        Click(81, 266);

        // The spells: the school list, then a school's page.
        yield return Of("creation-spells", null);
        // A hover on the school list entry, then a click on it, then a hover on a point on the
        // school's page.
        yield return Of("creation-spells-school", (137, 210));
        Click(137, 210);
        yield return Of("creation-spells-page", (386, 238));
    }

    /// <summary>One creation screen's next turn, told under the screen's own name.</summary>
    private static TourStop CreationTurn(string name, NewGame game, ScreenModels models, (short X, short Y)? pointer, uint ms)
    {
        (short x, short y) = pointer ?? (0, 0);
        // With no pointer the turn uses (0, 0), and it never presses a button.
        HostApi.ScreenFrame frame = game.Turn(x, y, HostApi.PointerButtons.None, ms, []);
        // Turn builds the next stop recursively, so a caller can keep asking for turns. Each call
        // advances the shared game and recomputes the models with that turn's ms.
        return new TourStop(name, frame, null, [], ScreenValues.Town(game.Town) with { Models = models.Of(game.Town, ms) }, pointer)
        { Game = game, Turn = next => CreationTurn(name, game, models, pointer, next) };
    }

    /// <summary>Turns the creation <paramref name="turns"/> times with the pointer at <paramref name="at"/>.</summary>
    private static HostApi.ScreenFrame Wait(NewGame game, (short X, short Y) at, int turns)
    {
        // Returns the default frame when turns is 0. The callers here pass 2 or 45.
        HostApi.ScreenFrame frame = default;
        for (int turn = 0; turn < turns; turn++)
            frame = game.Turn(at.X, at.Y, HostApi.PointerButtons.None, TurnMs, []);
        return frame;
    }

    /// <summary>A town's hub, inn, sheet, graveyard and guide, and every building in it.</summary>
    public static IEnumerable<TourStop> Town(Func<TownGame> open)
    {
        // Stop, Pointed and Clicked narrow TownStop step by step. Stop has no pointer and uses
        // ClickTurns after each click. Pointed adds a final pointer. Clicked also sets how many
        // turns follow each click.
        static TourStop? Stop(Func<TownGame> open, string name, Action<TownGame> to, int turns = 1, params (short, short)[] clicks) =>
            Pointed(open, name, to, null, turns, clicks);

        static TourStop? Pointed(Func<TownGame> open, string name, Action<TownGame> to,
            (short X, short Y)? pointer, int turns = 1, params (short, short)[] clicks) =>
            Clicked(open, name, to, pointer, ClickTurns, turns, clicks);

        static TourStop? Clicked(Func<TownGame> open, string name, Action<TownGame> to,
            (short X, short Y)? pointer, int clickTurns, int turns, params (short, short)[] clicks) =>
            TownStop(open, name, to, pointer, clickTurns, turns, clicks);

        // Each stop is a deferred function, so its TownGame opens only when the loop at 342
        // reaches it during enumeration. The rename stop clicks (590, ClickTurns): that y
        // coordinate is the constant itself, so changing ClickTurns also moves this click.
        List<Func<TourStop?>> stops =
        [
            () => Stop(open, "town-hub", _ => { }),

            // The town hub's quit question.
            () => Stop(open, "town-hub-quit-question", _ => { }, turns: 1, (18, 458)),

            () => Stop(open, "town-inn", t => t.OpenInn()),

            () => Stop(open, "town-sheet", t => t.SteeredSheet()),

            () => Stop(open, "town-sheet-rename", t => t.OpenInn(), turns: 1, (590, ClickTurns), (81, 266), (21, 222)),
            () => Stop(open, "town-graveyard", t => t.OpenGraveyard(new[] { ("Aldo", 0), ("Mix", 1), ("Thief", 2), ("Pixie", 3) })),

            // The guide overlay in the hub.
            () => Stop(open, "town-guide", t =>
            {
                t.SpeechOff = true;
                // The guide stop settles for GuideTurns (33) turns instead of one, with no clicks.
                t.OpenGuide();
            }, GuideTurns),
        ];
        // The building stops settle for GreetingTurns: 300 turns of 45 ms each.
        foreach ((string name, int state) in Buildings)
            stops.Add(() => Stop(open, $"town-{name}", t => t.OpenBuilding(state), GreetingTurns));
        // These stops repeat the building numbers from Buildings as literals, so editing Buildings
        // does not change them. The mage-guild stops pass GreetingTurns as clickTurns, so each of
        // their three or four clicks waits 300 turns.
        stops.AddRange(
        [
            () => Stop(open, "town-shipyard-buy", t => t.OpenBuilding(6), GreetingTurns, LargeLeft),
            () => Stop(open, "town-townhall-bank", t => t.OpenBuilding(5), GreetingTurns, LargeRight),
            () => Stop(open, "town-townhall-deposit", t => t.OpenBuilding(5), GreetingTurns, LargeRight, LargeLeft),
            () => Stop(open, "town-townhall-withdraw", t => t.OpenBuilding(5), GreetingTurns, LargeRight, LargeRight),
            () => Stop(open, "town-pawnshop-buy", t => t.OpenBuilding(13), GreetingTurns, LargeLeft),
            () => Stop(open, "town-pawnshop-sell", t => t.OpenBuilding(13), GreetingTurns, LargeRight),
            () => Stop(open, "town-dojo-buy", t => t.OpenBuilding(11), GreetingTurns, LargeLeft),
            () => Stop(open, "town-armory-repair", t => t.OpenBuilding(7), GreetingTurns, SmallUpLeft),
            () => Stop(open, "town-magicshop-enchant", t => t.OpenBuilding(10), GreetingTurns, SmallUpLeft),
            () => Stop(open, "town-temple-rites", t => t.OpenBuilding(8), GreetingTurns, LargeLeft),
            () => Stop(open, "town-temple-bless", t => t.OpenBuilding(8), GreetingTurns, LargeRight),

            // Stops with the pointer left over an element.
            () => Pointed(open, "town-magicshop-ball", t => t.OpenBuilding(10), LargeLeft, GreetingTurns),
            () => Pointed(open, "town-magicshop-portrait", t => t.OpenBuilding(10), (590, ClickTurns), GreetingTurns),
            () => Pointed(open, "town-pawnshop-buy-item", t => t.OpenBuilding(13), (180, 328), GreetingTurns, LargeLeft),
            () => Pointed(open, "town-magicshop-sell-item", t => t.OpenBuilding(10), FirstOffer, GreetingTurns, LargeLeft, FirstOffer, Done, LargeRight),
            () => Pointed(open, "town-tavern-ale", t => t.OpenBuilding(12), LargeLeft, GreetingTurns),
            () => Pointed(open, "town-magicshop-buy-item", t => t.OpenBuilding(10), FirstOffer, GreetingTurns, LargeLeft),
            () => Pointed(open, "town-hub-inn", _ => { }, (430, 170), 1),
            () => Clicked(open, "town-mageguild", t => t.OpenBuilding(10), null, GreetingTurns, GreetingTurns, Second, Pool, SmallDownLeft),
            () => Clicked(open, "town-mageguild-training", t => t.OpenBuilding(10), FirstOffer, GreetingTurns, GreetingTurns, Second, Pool, SmallDownLeft, LargeRight),
            () => Clicked(open, "town-mageguild-roles", t => t.OpenBuilding(10), FirstOffer, GreetingTurns, GreetingTurns, Second, Pool, SmallDownLeft, LargeLeft),
        ]);
        // A stop whose hub could not be reached comes back null and is skipped, so fewer stops
        // than entries can be yielded.
        foreach (Func<TourStop?> stop in stops)
            if (stop() is { } one)
                yield return one;
    }

    /// <summary>
    /// Enter a town on a fresh character with the hub's three members; see the overload
    /// that takes a member count.
    /// </summary>
    /// <param name="turns">How many turns the stop's picture is taken on before the clicks.</param>
    internal static TourStop? TownStop(Func<TownGame> open, string name, Action<TownGame> to, (short X, short Y)? pointer = null, int clickTurns = ClickTurns, int turns = 1, params (short X, short Y)[] clicks) =>
        TownStop(open, Members, name, to, pointer, clickTurns, turns, clicks);

    /// <summary>
    /// Enter a town on a fresh character with <paramref name="members"/> members, steer it
    /// with <paramref name="to"/>, let it settle for <paramref name="turns"/> turns, then press
    /// each click followed by <paramref name="clickTurns"/> turns, and leave the pointer on
    /// <paramref name="pointer"/>. Null when the hub could not be reached.
    /// </summary>
    internal static TourStop? TownStop(Func<TownGame> open, int members, string name, Action<TownGame> to,
        (short X, short Y)? pointer, int clickTurns, int turns, params (short X, short Y)[] clicks)
    {
        // Each call opens its own game, so no stop shares state with another.
        TownGame town = open();
        // Set before the hub is reached, so the whole run has SpeechOff set.
        town.SpeechOff = true;
        // When the hub with the requested member count is not reached, the stop is dropped and to
        // is never called.
        if (!town.HubWithMembers(members))
            return null;
        to(town);
        // Taking a frame before the loops means a stop with zero turns and no clicks still has a
        // picture.
        HostApi.ScreenFrame frame = town.Frame();
        ScreenModels pictures = new(town.Files);
        IReadOnlyDictionary<string, ScreenModel> models = pictures.Of(town, 0);

        // The picture settles, each turn told to the picture's models.
        for (int turn = 0; turn < turns; turn++)
        {
            frame = town.Turn(0, 0, HostApi.PointerButtons.None, TurnMs, []);
            // Models is recomputed on every settle turn with TurnMs, so the pictures track the
            // game's time step by step.
            models = pictures.Of(town, TurnMs);
        }

        // Each click: its press, then the turns after it.
        foreach ((short x, short y) in clicks)
        {
            // The press turn uses the click point, and the idle turns after it keep the pointer
            // there.
            frame = town.Turn(x, y, Left, TurnMs, []);
            models = pictures.Of(town, TurnMs);
            for (int turn = 0; turn < clickTurns; turn++)
            {
                frame = town.Turn(x, y, HostApi.PointerButtons.None, TurnMs, []);
                models = pictures.Of(town, TurnMs);
            }
        }

        // The final pointer.
        if (pointer is { } point)
            frame = town.Turn(point.X, point.Y, HostApi.PointerButtons.None, TurnMs, []);

        // Models keeps its value from the last settle or click turn. The final pointer turn does
        // not recompute it.
        TourStop stop = new(name, frame, null, [], ScreenValues.Town(town) with { Models = models }, pointer)
        { Game = town, Turn = ms => TownTurn(name, town, pictures, pointer, ms) };
        return stop;
    }

    /// <summary>One settled town page's next turn.</summary>
    private static TourStop TownTurn(string name, TownGame town, ScreenModels pictures, (short X, short Y)? pointer, uint ms)
    {
        (short x, short y) = pointer ?? (0, 0);
        // Each continuation turn has no buttons, and its ms reaches both the game and the models.
        HostApi.ScreenFrame frame = town.Turn(x, y, HostApi.PointerButtons.None, ms, []);
        TourStop stop = new(name, frame, null, [], ScreenValues.Town(town) with { Models = pictures.Of(town, ms) }, pointer)
        { Game = town, Turn = next => TownTurn(name, town, pictures, pointer, next) };
        return stop;
    }

    /// <summary>The second town's hub, its dojo, shipyard and pawnshop, with a party of six.</summary>
    public static IEnumerable<TourStop> Brimloch(Func<TownGame> open)
    {
        // Every Brimloch stop uses six members and OpenHub(2). A building of 0 means the hub
        // alone, which settles for one turn. Any other number opens that building and waits
        // GreetingTurns.
        TourStop? Stop(string name, int building, (short X, short Y)? pointer, params (short, short)[] clicks) =>
            TownStop(open, 6, name, t =>
            {
                t.OpenHub(2);
                if (building > 0)
                    t.OpenBuilding(building);
            }, pointer, ClickTurns, building > 0 ? GreetingTurns : 1, clicks);

        // This method is not an iterator: the array initializer runs all fifteen TownStop calls as
        // soon as Brimloch is called. OfType then drops the nulls from stops whose hub was not
        // reached.
        return new TourStop?[]
        {
            Stop("brimloch-hub", 0, (300, 400)),
            Stop("brimloch-dojo", 11, (320, 150)),
            Stop("brimloch-dojo-buy", 11, null, LargeLeft),
            Stop("brimloch-dojo-buy-item", 11, FirstOffer, LargeLeft),
            Stop("brimloch-dojo-sell", 11, null, LargeRight),
            Stop("brimloch-dojo-sell-item", 11, FirstOffer, LargeRight),
            Stop("brimloch-dojo-guild", 11, null, SmallDownLeft),
            Stop("brimloch-shipyard", 6, null),
            Stop("brimloch-shipyard-buy", 6, null, LargeLeft),
            Stop("brimloch-shipyard-buy-item", 6, FirstOffer, LargeLeft),
            Stop("brimloch-shipyard-ship", 6, FirstOffer, LargeRight),
            Stop("brimloch-pawnshop", 13, null),
            Stop("brimloch-pawnshop-buy", 13, null, LargeLeft),
            Stop("brimloch-pawnshop-buy-item", 13, FirstOffer, LargeLeft),
            Stop("brimloch-pawnshop-sell", 13, null, LargeRight),
        }.OfType<TourStop>();
    }

    /// <summary>
    /// The walk world: its screen, the loading picture, the sheet's tabs, map and journal,
    /// the party drag, the dialog scroll, saving and the request's description.
    /// </summary>
    public static IEnumerable<TourStop> World(Func<WalkGame> newGame)
    {
        // Six frames, with the pointer moved to (300, 200) at frame 4. Frames 4 and 5 see it there
        // with no buttons.
        yield return Walked("world", newGame(), 6, new WorldClick(4, 300, 200, HostApi.PointerButtons.None));
        yield return Walked("world-pointer-on-spell-ball", newGame(), 6, new WorldClick(3, 72, 228, HostApi.PointerButtons.None));
        // The loading stop reuses one game across two Walked calls, and each call counts its
        // frames from 0 again.
        WalkGame loading = newGame();
        loading.ShowsLoading = true;
        // Four frames are run and their stop is discarded, then AskSegment is called, and one more
        // frame gives the captured picture.
        Walked("world-loading", loading, 4);
        loading.AskSegment(1, 1, 21, 1);
        yield return Walked("world-loading", loading, 1);
        // A right-click at (590, 45) on frame 3 opens the sheet that several stops below start
        // from.
        yield return Walked("sheet-inventory", newGame(), 8, new WorldClick(3, 590, 45, Right));
        yield return Walked("world-map-mode", newGame(), 8, new WorldClick(3, 81, 300, Left));
        // The tab x is 108 + 34 × tab + 14: tab 1 gives 156, tab 3 gives 224, tab 4 gives 258 and
        // tab 5 gives 292. These equal the x values used by SkillsTab, JournalTab and MapTab.
        for (int tab = 1; tab < 6; tab++)
            yield return Walked($"sheet-tab{tab}", newGame(), 14,
                new WorldClick(3, 590, 45, Right), new WorldClick(9, (short)(108 + 34 * tab + 14), 102, Left));
        // The zoom click comes at frame 14, and four frames run after it.
        yield return Walked("sheet-map-zoom", newGame(), 18,
            new WorldClick(3, 590, 45, Right), MapTab(), new WorldClick(14, 378, 184, Left));
        yield return Walked("sheet-map-typing", newGame(), 26, MapTyped("gareth"));
        // The typed name ends with EnterKey, and the pointer then moves, with no buttons, at frame
        // 26.
        yield return Walked("sheet-map-marker", newGame(), 28,
            [.. MapTyped("gareth" + EnterKey), new WorldClick(26, 450, 300, HostApi.PointerButtons.None)]);
        // Journal clicks land at frames 14, 18 and 22. Each stop's frame count leaves four frames
        // after its last click.
        yield return Walked("sheet-journal-quests", newGame(), 18, Journal((450, 215)));
        yield return Walked("sheet-journal-entry", newGame(), 22, Journal((450, 215), (450, 215)));
        yield return Walked("sheet-journal-entry-next", newGame(), 26, Journal((450, 215), (450, 215), (378, 209)));
        yield return Walked("sheet-journal-characters", newGame(), 26, Journal((450, 215), (450, 200), (450, 232)));
        // This stop opens the sheet with a right-click at (590, 270) rather than at (590, 45).
        yield return Walked("sheet-spells-school", newGame(), 18,
            new WorldClick(3, 590, 270, Right), new WorldClick(9, 156, 102, Left), new WorldClick(13, 300, 280, Left));
        yield return Walked("sheet-itembox", newGame(), 14,
            new WorldClick(3, 590, 45, Right), new WorldClick(9, 127, 180, Right));
        // Only the first frame carries both flags of Left. The later frames carry only LeftHeld,
        // and the last two sit at the same point.
        yield return Walked("world-party-drag", newGame(), 8,
            new WorldClick(3, 575, 12, Left),
            new WorldClick(4, 575, 60, HostApi.PointerButtons.LeftHeld),
            new WorldClick(5, 575, 130, HostApi.PointerButtons.LeftHeld),
            new WorldClick(6, 575, 200, HostApi.PointerButtons.LeftHeld),
            new WorldClick(7, 575, 200, HostApi.PointerButtons.LeftHeld));
        // The same drag pattern as the party drag, this time upward from (520, 428).
        yield return Walked("world-dialog-scroll", newGame(), 8,
            new WorldClick(3, 520, 428, Left),
            new WorldClick(4, 520, 400, HostApi.PointerButtons.LeftHeld),
            new WorldClick(5, 520, 380, HostApi.PointerButtons.LeftHeld),
            new WorldClick(6, 520, 360, HostApi.PointerButtons.LeftHeld),
            new WorldClick(7, 520, 360, HostApi.PointerButtons.LeftHeld));
        yield return Walked("save", newGame(), 10, new WorldClick(3, 81, 457, Left));
        yield return Walked("save-exit-question", newGame(), 22,
            new WorldClick(3, 18, 458, Left), new WorldClick(10, 118, 352, Left));
        // Three left clicks at frames 3, 8 and 12. The typed variant adds "tour" at frame 15 with
        // no buttons.
        yield return Walked("request-description", newGame(), 16,
            new WorldClick(3, 81, 457, Left), new WorldClick(8, 230, 93, Left), new WorldClick(12, 344, 352, Left));
        yield return Walked("request-description-typed", newGame(), 18,
            new WorldClick(3, 81, 457, Left), new WorldClick(8, 230, 93, Left), new WorldClick(12, 344, 352, Left),
            new WorldClick(15, 344, 352, HostApi.PointerButtons.None) { Typed = "tour" });

        // The map tab is clicked on frame 9, after the sheet opens on frame 3.
        static WorldClick MapTab() => new(9, 292, 102, Left);

        // Opens the sheet and the map, clicks three points at frames 16, 18 and 21, then types at
        // frame 24 with the pointer left on (230, 250).
        static WorldClick[] MapTyped(string typed) =>
        [
            new(3, 590, 45, Right), MapTab(), new(16, 378, 210, Left), new(18, 378, 255, Left),
            new(21, 230, 250, Left), new(24, 230, 250, HostApi.PointerButtons.None) { Typed = typed },
        ];

        static WorldClick JournalTab() => new(9, 258, 102, Left);

        // Each extra click lands 4 frames after the previous one: index 0 at frame 14, 1 at 18 and
        // 2 at 22.
        static WorldClick[] Journal(params (short X, short Y)[] clicks)
        {
            List<WorldClick> all = [new(3, 590, 45, Right), JournalTab()];
            all.AddRange(clicks.Select((c, i) => new WorldClick((uint)(14 + 4 * i), c.X, c.Y, Left)));
            return [.. all];
        }
    }

    /// <summary>The item box scrolled and a text page read from it.</summary>
    public static IEnumerable<TourStop> Reading(Func<WalkGame> newGame)
    {
        // Both stops right-click the item box's point (183, 182) at frame 9 after the sheet opens.
        yield return Walked("sheet-itembox-scroll", newGame(), 14, ItemBox());
        // The text page stop adds a click at frame 15 and a pointer move at frame 17, then runs
        // until frame 40.
        yield return Walked("sheet-text-page", newGame(), 40,
            ItemBox(new WorldClick(15, 333, 336, Left), new WorldClick(17, 300, 420, HostApi.PointerButtons.None)));

        static WorldClick[] ItemBox(params WorldClick[] more) =>
            [new(3, 590, 45, Right), new(9, 183, 182, Right), .. more];
    }

    /// <summary>A level-up from its first page to its end, and a caster's spells when one is given.</summary>
    public static IEnumerable<TourStop> LevelUp(Func<WalkGame> newGame, Func<WalkGame>? caster = null)
    {
        // A right-click at frame 3 with nothing after it.
        yield return Walked("levelup-ball", newGame(), 8, new WorldClick(3, 590, 45, Right));
        // The same two clicks with more frames: 36, 80 and 104 reach later level-up pages through
        // time alone. At 104 frames, a click given for frame 104 would never run.
        yield return Walked("levelup-level", newGame(), 36, Rising());
        yield return Walked("levelup-points", newGame(), 80, Rising());
        yield return Walked("levelup-abilities", newGame(), 104, Rising());
        // Each later stop replays the earlier stop's clicks and adds one more, with frame counts
        // chosen to leave time after the last click.
        yield return Walked("levelup-abilities-spent", newGame(), 112, Rising((104, 180, 292), (107, 180, 292)));
        yield return Walked("levelup-skills", newGame(), 130, Rising((104, 180, 292), (107, 180, 292), (110, 81, 266)));
        yield return Walked("levelup-skill-picked", newGame(), 140,
            Rising((104, 180, 292), (107, 180, 292), (110, 81, 266), (132, 180, 189)));
        yield return Walked("levelup-done", newGame(), 170,
            Rising((104, 180, 292), (107, 180, 292), (110, 81, 266), (132, 180, 189), (142, 81, 266)));
        // Without a caster factory, the spell stops are left out.
        if (caster == null)
            yield break;
        // CasterRising replays all five level-up clicks before any extra ones, starting from a
        // right-click at (590, 270).
        yield return Walked("levelup-spells", caster(), 175, CasterRising());
        yield return Walked("levelup-spells-school", caster(), 195, CasterRising((178, 210, 172)));

        static WorldClick[] Rising(params (uint Frame, short X, short Y)[] clicks)
        {
            List<WorldClick> all = [new(3, 590, 45, Right), new(9, 21, 222, Left)];
            all.AddRange(clicks.Select(c => new WorldClick(c.Frame, c.X, c.Y, Left)));
            return [.. all];
        }

        static WorldClick[] CasterRising(params (uint Frame, short X, short Y)[] clicks)
        {
            List<WorldClick> all = [new(3, 590, 270, Right), new(9, 21, 222, Left)];
            (uint Frame, short X, short Y)[] risen =
                [(104, 180, 292), (107, 180, 292), (110, 81, 266), (132, 180, 189), (142, 81, 266)];
            all.AddRange(risen.Concat(clicks).Select(c => new WorldClick(c.Frame, c.X, c.Y, Left)));
            return [.. all];
        }
    }

    /// <summary>
    /// A fight: the target under the pointer, a round of attacks, dealt damage's splatter
    /// (<see cref="Bitten"/>), and a wiped party.
    /// </summary>
    public static IEnumerable<TourStop> Fight(Func<WalkGame> placed)
    {
        // Each fight stop opens its own placed game and looks up the foe's pick on that game.
        WalkGame game = placed();
        yield return Walked("world-fight-target", game, 200, Foe(game), new WorldClick(3, 320, 190, HostApi.PointerButtons.None));
        game = placed();
        // Twelve left clicks at frames 30, 60 and so on up to 360, all within the 400 frames.
        yield return Walked("world-fight-attacking", game, 400, Foe(game),
            Enumerable.Range(1, 12).Select(k => new WorldClick((uint)(30 * k), 320, 190, Left)).ToArray());
        game = placed();
        yield return Bitten("world-fight-splatter", game, 600, Foe(game));
        game = placed();
        // The damage is applied before any frame runs, and the wipe stop is taken 300 frames
        // later.
        game.HurtTheParty(WipeDamage);
        yield return Walked("world-party-wipe", game, 300, new WorldClick(3, 350, 360, HostApi.PointerButtons.None));

        // Searches picks 0 to 4999 for the given tag. First throws when none matches.
        static int Foe(WalkGame game) =>
            Enumerable.Range(0, 5000).First(p => game.Scene.TagOf(p) == 536870974u);
    }

    /// <summary>Turns the fight until a member shows damage dealt, or <paramref name="most"/> turns.</summary>
    private static TourStop Bitten(string name, WalkGame game, uint most, int pick)
    {
        // The frame == 0 test forces at least one frame even when a damage text already shows. The
        // loop stops after most frames at the latest.
        HostApi.FrameOutput output = default;
        uint frame = 0;
        while (frame < most && (frame == 0 || !game.LastOverlay.Members.Any(m => m.Values.Text("damage").Length > 0)))
            output = game.Frame(new(frame++, TurnMs, 0, 320, 190, pick));
        // frame is the count of frames run, and the continuation carries on from it.
        return WalkedStop(name, game, in output, (320, 190), pick, frame);
    }

    /// <summary>
    /// One turn's input: the pointer, its buttons and what was typed.
    /// </summary>
    internal readonly record struct WorldClick(uint Frame, short X, short Y, HostApi.PointerButtons Buttons)
    {
        /// <summary>
        /// The initializer runs only for constructed values. A default(WorldClick) carries a null
        /// Typed.
        /// </summary>
        public string Typed { get; init; } = "";
    }

    /// <summary>
    /// A walk world's frame after <paramref name="frames"/> turns with <paramref name="clicks"/>
    /// given at their frames.
    /// </summary>
    public static TourStop Walked(string name, WalkGame game, uint frames, params WorldClick[] clicks) =>
        Walked(name, game, frames, -1, clicks);

    /// <summary>
    /// A walk world's frame after <paramref name="frames"/> turns with <paramref name="clicks"/>
    /// given at their frames and <paramref name="pick"/> asked for.
    /// </summary>
    public static TourStop Walked(string name, WalkGame game, uint frames, int pick, params WorldClick[] clicks)
    {
        (short x, short y) = (320, 200);
        // The pointer starts at (320, 200) and keeps the last click's point for all later frames.
        HostApi.FrameOutput output = default;
        for (uint frame = 0; frame < frames; frame++)
        {
            // Buttons and typed text reset each frame, so a click's buttons and text apply only on
            // its own frame. When two clicks share a frame, the later one in the array wins.
            HostApi.PointerButtons buttons = HostApi.PointerButtons.None;
            string typed = "";
            foreach (WorldClick click in clicks.Where(c => c.Frame == frame))
                (buttons, typed, (x, y)) = (click.Buttons, click.Typed, (click.X, click.Y));
            // Frame indices run from 0 to frames − 1, so a click at or beyond frames is never
            // applied.
            output = game.Frame(new(frame, TurnMs, 0, x, y, pick)
            { Pointer = buttons, Typed = HostApi.TypedKeys.Of(typed) });
        }

        // The stop records the pointer's final position, and its next turn continues at frame
        // index frames.
        return WalkedStop(name, game, in output, (x, y), pick, frames);
    }

    private static TourStop WalkedStop(string name, WalkGame game, in HostApi.FrameOutput output,
        (short X, short Y) pointer, int pick, uint frame)
    {
        // A frame with no screen kind is the world view: it takes its members and values from the
        // game's last overlay.
        if (output.Screen.Kind == HostApi.ScreenKind.None)
            return new(name, output.Screen, game.LastOverlay, game.LastOverlay.Members, game.LastOverlay.Values, pointer)
            {
                Scene = output.Scene,
                Game = game,
                Turn = Next
            };

        HostApi.ScreenParty party = output.Party;
        // Panels come from the frame's own party when the output gives one, and otherwise from the
        // game.
        IReadOnlyList<MemberPanel> panels = party.Given ? TownPanels.Of(in party) : ScreenValues.Panels(game);
        return new(name, output.Screen, null, panels, ScreenValues.Of(game), pointer)
        {
            Scene = output.Scene,
            Game = game,
            Turn = Next
        };

        TourStop Next(uint ms)
        {
            // A continuation turn has no buttons and keeps the stop's pointer and pick. Its frame
            // index is one past the last, and it recurses to build the next stop.
            HostApi.FrameOutput played = game.Frame(new(frame, ms, 0, pointer.X, pointer.Y, pick));
            return WalkedStop(name, game, in played, pointer, pick, frame + 1);
        }
    }

    /// <summary>The skill list with many skills learned, and the level-up's list, each opened and scrolled.</summary>
    public static IEnumerable<TourStop> Scrolled(Func<WalkGame> newGame, Func<WalkGame> rising)
    {
        // Learned opens a fresh game and teaches it LearnedSkills and LearnedTraits before any
        // frame runs.
        yield return Walked("sheet-skills-many", Learned(newGame), 14, SkillsTab());
        // After a click at frame 14, the wheel turns at frames 16, 18 and 20, then presses come at
        // 24 to 30. The pointer moves off at frame 36.
        yield return Walked("sheet-skills-scrolled", Learned(newGame), 40, SkillsTab(
            new WorldClick(14, 240, 340, Left), WheelAt(16), WheelAt(18), WheelAt(20),
            PressAt(24), PressAt(26), PressAt(28), PressAt(30),
            new WorldClick(36, 300, 450, HostApi.PointerButtons.None)));
        // RisingSkills repeats Rising's first three clicks, so the skill list opens by frame 110,
        // and 130 frames give it time to show.
        yield return Walked("levelup-skills-many", Learned(rising), 130, RisingSkills());
        yield return Walked("levelup-skills-scrolled", Learned(rising), 140, RisingSkills(
            new WorldClick(132, 240, 250, HostApi.PointerButtons.WheelDown),
            new WorldClick(134, 240, 250, HostApi.PointerButtons.None)));

        static WalkGame Learned(Func<WalkGame> open)
        {
            WalkGame game = open();
            game.LearnForTour(0, LearnedSkills, LearnedTraits);
            return game;
        }

        static WorldClick[] SkillsTab(params WorldClick[] more) =>
            [new(3, 590, 45, Right), new(9, 224, 102, Left), .. more];

        static WorldClick WheelAt(uint frame) => new(frame, 450, 185, HostApi.PointerButtons.WheelDown);

        static WorldClick PressAt(uint frame) => new(frame, 450, 340, Left);

        static WorldClick[] RisingSkills(params WorldClick[] more)
        {
            List<WorldClick> all =
            [
                new(3, 590, 45, Right), new(9, 21, 222, Left), new(104, 180, 292, Left),
                new(107, 180, 292, Left), new(110, 81, 266, Left),
            ];
            all.AddRange(more);
            return [.. all];
        }
    }

    /// <summary>A trapped chest opened, and its trap being disarmed.</summary>
    public static IEnumerable<TourStop> Trap(Func<IReadOnlyList<float>, WalkGame> placedAt)
    {
        // The placement is handed to placedAt unchanged, and the disarming stop uses it again on a
        // new game.
        IReadOnlyList<float> before = [179565.75f, 5470.94f, 111730.12f, 512f];
        WalkGame game = placedAt(before);
        // FirstOrDefault returns −1 when no pick in range carries the tag. The message is then
        // printed and no trap stop is yielded.
        if (Chest(game) < 0)
        {
            Console.WriteLine("tour: the trap stops are skipped: this level has no village chest 2765");
            yield break;
        }
        // The chest is picked by one click at frame 3, and the pointer moves away at frame 6.
        yield return Walked("world-trap", game, 12, Chest(game),
            new WorldClick(3, 320, 190, Left), new WorldClick(6, 300, 300, HostApi.PointerButtons.None));
        game = placedAt(before);
        // The disarming stop adds a click at (335, 450) on frame 8 and runs for 60 frames.
        yield return Walked("world-trap-disarming", game, 60, Chest(game),
            new WorldClick(3, 320, 190, Left), new WorldClick(8, 335, 450, Left),
            new WorldClick(10, 300, 300, HostApi.PointerButtons.None));

        // Searches picks 0 to 39999 and returns −1 when none matches.
        static int Chest(WalkGame game) =>
            Enumerable.Range(0, 40000).FirstOrDefault(p => game.Scene.TagOf(p) == 134220493u, -1);
    }

    /// <summary>A townsperson's greeting, talk and trade.</summary>
    public static IEnumerable<TourStop> Talk(Func<IReadOnlyList<float>, WalkGame> placedAt)
    {
        // One placement is shared by all five talk stops, each on a freshly placed game.
        IReadOnlyList<float> south = [94208f, 6152.5f, 11088f, 1f];
        yield return Walked("world-npc-greeted", placedAt(south), 300, new WorldClick(3, 320, 200, HostApi.PointerButtons.None));
        // The talk opens with a click at (50, 267) on frame 250. The stop's pointer then rests at
        // (320, 200) or, for the hover stop, at (40, 380).
        yield return Walked("world-npc-talk", placedAt(south), 300,
            new WorldClick(250, 50, 267, Left), new WorldClick(260, 320, 200, HostApi.PointerButtons.None));
        yield return Walked("world-npc-talk-hover", placedAt(south), 300,
            new WorldClick(250, 50, 267, Left), new WorldClick(260, 40, 380, HostApi.PointerButtons.None));
        // The trade click comes at frame 260, EnterKey is typed at frame 266, and the run goes on
        // to frame 519.
        yield return Walked("world-npc-trade", placedAt(south), 520,
            new WorldClick(250, 50, 267, Left), new WorldClick(260, 40, 371, Left),
            new WorldClick(266, 300, 200, HostApi.PointerButtons.None) { Typed = EnterKey });
        // With 531 frames, frame 530 is the last one run, so the final held point at (519, 280) is
        // applied.
        yield return Walked("world-npc-trade-scroll", placedAt(south), 531,
            new WorldClick(250, 50, 267, Left), new WorldClick(260, 40, 371, Left),
            new WorldClick(266, 300, 200, HostApi.PointerButtons.None) { Typed = EnterKey },
            new WorldClick(525, 519, 431, Left),
            new WorldClick(526, 519, 400, HostApi.PointerButtons.LeftHeld),
            new WorldClick(527, 519, 360, HostApi.PointerButtons.LeftHeld),
            new WorldClick(528, 519, 320, HostApi.PointerButtons.LeftHeld),
            new WorldClick(529, 519, 280, HostApi.PointerButtons.LeftHeld),
            new WorldClick(530, 519, 280, HostApi.PointerButtons.LeftHeld));
    }
}
