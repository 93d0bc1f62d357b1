/*
 * Wraps the classic town hub layout. With Extra at zero, every call goes straight to the classic
 * layout. Otherwise Build widens each classic element and keeps the result, which Pick then
 * searches. The pointer helpers map the wider view back onto the classic 440-pixel map.
 */
namespace QUAVIRA.Core.Screens;

public sealed class WideTownHubLayout : ITownHubLayout
{
    private readonly ClassicTownHubLayout _classic;
    private readonly TownMapTables _tables;

    /// <summary>
    /// Holds the last layout Build returned; Pick reads it, so a Pick before any Build searches the
    /// empty layout.
    /// </summary>
    private ScreenLayout _built;

    public WideTownHubLayout(ClassicTownHubLayout classic, TownMapTables tables)
    {
        _classic = classic;
        _tables = tables;
        _built = ScreenLayout.Empty;
    }

    public int Extra { get; set; }

    public ScreenLayout Build(TownHub hub)
    {
        ScreenLayout layout = _classic.Build(hub);
        _built = Extra == 0
            ? layout
            : new ScreenLayout([
                ..layout.Elements.Select(e => WideTownHub.Widen(e, Extra))
            ]);
        return _built;
    }

    public IEnumerable<ScreenElement> Texts(TownHub hub) =>
        _classic.Texts(hub).Select(e => WideTownHub.Widen(e, Extra));

    public TownPick Pick(ScreenPointer pointer)
    {
        if (Extra == 0)
        {
            return _classic.Pick(pointer);
        }

        // Uses the stored widened layout rather than the classic picker, whose fields lack the
        // shifts.
        int field = _built.FieldAt(pointer.X, pointer.Y);
        ScreenElement? element = _built.Field(field);
        return element is null
            ? new TownPick(TownCommand.None, 0, 0)
            : new TownPick((TownCommand) element.Command, element.Argument, field);
    }

    public bool InView(ScreenPointer pointer) =>
        Extra == 0
            ? _classic.InView(pointer)
            : pointer.X >= WideTownHub.ViewLeft && pointer.X < WideTownHub.PanelLeft + Extra &&
              pointer.Y is >= 0 and < WideTownHub.ViewBottom;

    public TownSpot SpotAt(ScreenPointer pointer, int town, int mapFrame)
    {
        if (Extra == 0)
        {
            return _classic.SpotAt(pointer, town, mapFrame);
        }

        if (!InView(pointer))
        {
            return _tables.Spot(town, 0);
        }

        // The 440-pixel classic map (PanelLeft minus ViewLeft) sits centred, offset by
        // Side(Extra). With Extra 80 and X 150, left is 10, and the classic lookup receives X 110.
        int left = pointer.X - WideTownHub.ViewLeft - WideTownHub.Side(Extra);
        return left is < 0 or >= 440
            ? _tables.Spot(town, 0)
            : _classic.SpotAt(pointer with { X = pointer.X - WideTownHub.Side(Extra) }, town, mapFrame);
    }
}
