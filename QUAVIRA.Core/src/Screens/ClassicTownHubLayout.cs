namespace QUAVIRA.Core.Screens;

/// <summary>
/// Where the classic town hub's pictures and texts go: the map view, the party strip beside it,
/// the option ribbons, the editing or town balls, the step arrows and the skull.
/// </summary>
public sealed class ClassicTownHubLayout : ITownHubLayout
{
    /// <summary>The map view's left edge.</summary>
    public const int ViewLeft = 100;

    /// <summary>The map view's width.</summary>
    public const int ViewWidth = 440;

    /// <summary>The map view's height.</summary>
    public const int ViewHeight = 374;

    /// <summary>The gap the arrows keep from the view's edges.</summary>
    private const int ArrowInset = 8;

    /// <summary>The left arrow's left edge.</summary>
    private const int LeftArrowX = ViewLeft + ArrowInset;

    /// <summary>The party strip beside the view, one box per member.</summary>
    private const int PartyLeft = 540;
    /// <summary>
    /// The strip runs from x 540 to 640 and each box is 80 tall, so box n spans y 80n to 80(n+1);
    /// box 2 covers 160 to 240.
    /// </summary>
    private const int PartyRight = 640;
    private const int PartyStep = 80;

    /// <summary>Each member's name bar inside its box.</summary>
    private const int NameLeft = 543;
    /// <summary>
    /// The name bar sits 3 pixels inside each side of its box and 2 to 16 pixels down from the
    /// box's top.
    /// </summary>
    private const int NameRight = 637;
    private const int NameTop = 2;
    private const int NameBottom = 16;

    /// <summary>The option ribbons along the bottom.</summary>
    private const int OptionLeft = 3;
    /// <summary>
    /// Ribbon n starts at x 3 + 32n, so exit is at 3, options at 35 and load at 67.
    /// </summary>
    private const int OptionStep = 32;
    private const int OptionTop = 443;
    /// <summary>
    /// These travel as the element's argument with the options and load commands; exit carries 0.
    /// </summary>
    private const int OptionsValue = 52;
    private const int LoadValue = 51;

    /// <summary>The editing balls and where they stand.</summary>
    private const int SheetBall = 3;
    private const int PoolBall = 4;
    private const int SheetX = 67;
    private const int SheetY = 252;
    private const int PoolX = 35;
    private const int PoolY = 286;

    /// <summary>The two town balls shown when the party is empty.</summary>
    private const int TownBallY = 208;
    private const int FirstTownBallX = 7;
    private const int SecondTownBallX = 52;

    /// <summary>Both step arrows.</summary>
    private const int StepY = 176;
    /// <summary>
    /// The previous arrow lands at x 12 and the next one at x 64, both left of the view.
    /// </summary>
    private const int PreviousX = ViewLeft - 88;
    private const int NextX = ViewLeft - 36;

    /// <summary>The skull.</summary>
    private const int SkullX = 515;
    private const int SkullY = 424;

    /// <summary>The info line under the text lines.</summary>
    private const int InfoLeft = 144;
    private const int InfoTop = 455;
    private const int InfoWidth = 352;
    private const int InfoHeight = 17;

    /// <summary>The text lines' strip.</summary>
    private const int LinesLeft = ViewLeft + 8;
    private const int LinesRight = 532;
    private const int LinesTop = 386;
    private const int LineHeight = 17;

    private TownHubPictures _pictures;
    private ITownMap _map;
    private TownMapTables _tables;
    /// <summary>
    /// Pick hit-tests this layout from the last Build; until Build runs it is the empty layout.
    /// </summary>
    private ScreenLayout _built;

    public ClassicTownHubLayout(TownHubPictures pictures, ITownMap map, TownMapTables tables)
    {
        _pictures = pictures;
        _map = map;
        _tables = tables;
        _built = ScreenLayout.Empty;
    }
    /// <inheritdoc />
    public ScreenLayout Build(TownHub hub)
    {
        // The arrows over the map view.
        var fields = new List<ScreenElement>();
        // The arrows rest ArrowInset above the view's bottom; a 20-pixel arrow gives 374 - 20 - 8
        // = 346.
        int arrowY = ViewHeight - _pictures.LeftArrow.Height - ArrowInset;
        fields.Add(new ScreenElement(
            (int)TownCommand.Scroll, 0, ScreenArea.OfPicture(LeftArrowX, arrowY, _pictures.LeftArrow),
            ScreenElementKind.Button, "<", hub.ArrowPressed(0)));
        fields.Add(new ScreenElement(
            (int)TownCommand.Scroll, 1,
            ScreenArea.OfPicture(PartyLeft - _pictures.LeftArrow.Width - ArrowInset, arrowY, _pictures.RightArrow),
            ScreenElementKind.Button, ">", hub.ArrowPressed(1)));
        // The map view itself.
        fields.Add(new ScreenElement(
            (int)TownCommand.View, 0,
            new ScreenArea(ViewLeft, 0, PartyLeft, ViewHeight), ScreenElementKind.View));

        // The party down the strip: the name bars, then the portraits with the selected one marked.
        var party = hub.Party;
        // The name bars lie inside the portrait boxes, so which one a click reports depends on
        // this order together with how FieldAt resolves overlaps.
        for (int box = 0; box < party.Count; box++)
        {
            fields.Add(new ScreenElement(
                (int)TownCommand.DragMember, box,
                new ScreenArea(NameLeft, NameTop + PartyStep * box, NameRight, NameBottom + PartyStep * box),
                ScreenElementKind.NameBar, party.Name(party.Member(box))));
        }
        for (int box = 0; box < party.Count; box++)
        {
            // The argument is the box, not the member; only the member equal to hub.Selected is
            // drawn marked.
            fields.Add(new ScreenElement(
                (int)TownCommand.Member, box,
                new ScreenArea(PartyLeft, PartyStep * box, PartyRight, PartyStep * (box + 1)),
                ScreenElementKind.Portrait, party.Name(party.Member(box)), party.Member(box) == hub.Selected));
        }
        var drag = hub.PartyDrag;
        // Without a drag, or with one no longer active, neither drag box is added.
        if (drag != null && drag.Active)
        {
            // The box a drag started from and the box travelling with the mouse.
            fields.Add(new ScreenElement(
                (int)TownCommand.DragTarget, 0,
                new ScreenArea(PartyLeft, drag.Box * PartyStep, PartyRight - 1, (drag.Box + 1) * PartyStep - 1),
                ScreenElementKind.Text) { Inert = true });
            // This box follows drag.Y rather than a box boundary, so it can straddle two boxes.
            fields.Add(new ScreenElement(
                (int)TownCommand.DragHolder, 0,
                new ScreenArea(PartyLeft, drag.Y, PartyRight - 1, drag.Y + PartyStep - 1),
                ScreenElementKind.Text) { Inert = true });
        }

        // Exit, Options, Load.
        Option(fields, hub, 0, TownCommand.ExitGame, 0, "exit");
        Option(fields, hub, 1, TownCommand.GameOptions, OptionsValue, "options");
        Option(fields, hub, 2, TownCommand.LoadGame, LoadValue, "load");

        // An empty party swaps the editing balls for the other towns' balls.
        if (party.Count > 0)
        {
            // The sheet and gold balls for editing the party.
            fields.Add(new ScreenElement(
                (int)TownCommand.MemberSheet, SheetBall,
                ScreenArea.OfPicture(SheetX, SheetY, _pictures.SheetBall),
                ScreenElementKind.Button, "sheet"));
            fields.Add(new ScreenElement(
                (int)TownCommand.PoolGold, PoolBall,
                ScreenArea.OfPicture(PoolX, PoolY, _pictures.PoolBall),
                ScreenElementKind.Button, "gold"));
        }
        else
        {
            // With no party, a ball for each of the two other towns.
            int firstTown = hub.Town == 0 ? 1 : 0;
            int secondTown = hub.Town == 2 ? 1 : 2;
            fields.Add(new ScreenElement(
                (int)TownCommand.GoToTown, firstTown,
                ScreenArea.OfPicture(FirstTownBallX, TownBallY, _pictures.TownBall),
                ScreenElementKind.Button, $"town {firstTown + 1}"));
            fields.Add(new ScreenElement(
                (int)TownCommand.GoToTown, secondTown,
                ScreenArea.OfPicture(SecondTownBallX, TownBallY, _pictures.TownBall),
                ScreenElementKind.Button, $"town {secondTown + 1}"));
        }

        // The two step arrows.
        fields.Add(new ScreenElement(
            (int)TownCommand.StepMember, 0, ScreenArea.OfPicture(PreviousX, StepY, _pictures.Step),
            ScreenElementKind.Button, "<", hub.StepPressed(0)));
        fields.Add(new ScreenElement(
            (int)TownCommand.StepMember, 1, ScreenArea.OfPicture(NextX, StepY, _pictures.Step),
            ScreenElementKind.Button, ">", hub.StepPressed(1)));
        // The skull.
        fields.Add(new ScreenElement(
            (int)TownCommand.DialogSkull, 0, ScreenArea.OfPicture(SkullX, SkullY, _pictures.Skull),
            ScreenElementKind.Button));

        // Kept so that Pick reads the same fields that were drawn.
        _built = new ScreenLayout(fields);
        return _built;
    }

    /// <inheritdoc />
    public IEnumerable<ScreenElement> Texts(TownHub hub)
    {
        var fields = new List<ScreenElement>();
        for (int line = 0; line < hub.Lines.Count; line++)
        {
            int top = LinesTop + LineHeight * line;
            fields.Add(new ScreenElement(
                (int)TownCommand.None, line, new ScreenArea(LinesLeft, top, LinesRight, top + LineHeight),
                ScreenElementKind.Text, hub.Lines[line]));
        }

        // The info line takes the argument after the last text line, continuing their numbering.
        fields.Add(new ScreenElement(
            (int)TownCommand.None, hub.Lines.Count,
            new ScreenArea(InfoLeft, InfoTop, InfoLeft + InfoWidth, InfoTop + InfoHeight),
            ScreenElementKind.Text, hub.Info));
        return fields;
    }

    /// <inheritdoc />
    public TownPick Pick(ScreenPointer pointer)
    {
        int index = _built.FieldAt(pointer.X, pointer.Y);
        var field = _built.Field(index);
        // A pointer over no field reports None with argument and index 0.
        if (field == null) return new TownPick(TownCommand.None, 0, 0);
        return new TownPick((TownCommand)field.Command, field.Argument, index);
    }

    /// <inheritdoc />
    public bool InView(ScreenPointer pointer) =>
        pointer.X >= ViewLeft && pointer.X < ViewLeft + ViewWidth && pointer.Y >= 0
                              && pointer.Y < ViewHeight;

    /// <inheritdoc />
    public TownSpot SpotAt(ScreenPointer pointer, int town, int mapFrame) => _tables.Spot(
        town, InView(pointer) ? _map.ValueAt(town, mapFrame, pointer.X - ViewLeft, pointer.Y) : (ushort)0);

    /// <summary>
    /// One option ribbon along the bottom.
    /// </summary>
    private void Option(List<ScreenElement> e, TownHub hub, int option, TownCommand command, int value, string name) =>
        e.Add(new ScreenElement(
            (int)command, value, ScreenArea.OfPicture(OptionLeft + OptionStep * option, OptionTop, _pictures.Option),
            ScreenElementKind.Button, name, hub.OptionPressed(option)));
}
