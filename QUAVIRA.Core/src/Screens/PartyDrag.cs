namespace QUAVIRA.Core.Screens;

/// <summary>
///     Drags a party member into a new place: press on a member's line, drag
///     it among the places, let go to confirm the order.
/// </summary>
public sealed class PartyDrag
{
    /// <summary>One place's height on the screen.</summary>
    public const int BoxHeight = 80;

    /// <summary>The lowest top edge the dragged name may take.</summary>
    public const int LowestY = 400;

    /// <summary>Six places stand in the Party.</summary>
    public const int Boxes = 6;

    /// <summary>
    /// The pointer-to-top offset is kept from the press, so the name does not jump when it is taken
    /// up.
    /// </summary>
    private int _delta;

    private const double Offset = 40;

    // the place is taken at the name's middle, one place per BoxHeight pixels
    private const double PerPixel = 0.0125;

    /// <summary>The party is being rearranged.</summary>
    public bool Active { get; private set; }

    /// <summary>The place the hand took up.</summary>
    public int From { get; private set; }

    /// <summary>The dragged name's top edge, where it is drawn this frame.</summary>
    public int Y { get; private set; }

    /// <summary>The place the dragged name is over.</summary>
    public int Box { get; private set; }

    /// <summary>
    ///     Takes up the place under the pointer: its place and where the name
    ///     sits then.
    /// </summary>
    public void Begin(int place, int pointerY)
    {
        From = place;
        // For place 2 pressed at pointer Y 175, delta is 160 - 175 = -15 and Y starts at 160, the
        // place's top.
        _delta = BoxHeight * place - pointerY;
        Y = pointerY + _delta;
        Box = place;
        Active = true;
    }

    /// <summary>
    ///     Follows the held pointer: the name moves with it and <see cref="Box"/>
    ///     marks the place under its middle. Returns false once the pointer is
    ///     let go (the caller then confirms with <see cref="Drop"/>).
    /// </summary>
    public bool Move(ScreenPointer pointer)
    {
        if (!pointer.Held)
        {
            Active = false;
            return false;
        }

        Y = Math.Clamp(pointer.Y + _delta, 0, LowestY);
        var code = (int)(Y + Offset);
        // Y 100 gives (100 + 40) * 0.0125 = 1.75, so place 1; the lowest Y, 400, gives 5.5, so
        // place 5.
        Box = Math.Clamp((int)(code * PerPixel), 0, Boxes - 1);
        return true;
    }

    /// <summary>The place the drop lands on, clamped to the last filled place.</summary>
    public int Drop(int count) => Math.Min(Box, count - 1);

    /// <summary>
    ///     Moves the member at <paramref name="from"/> to <paramref name="to"/>;
    ///     the ones between slide one place.
    /// </summary>
    public static void Reorder(IList<int> order, int from, int to)
    {
        // from and to must be in range; equal values leave the order as it was. Moving 0 to 2 in
        // a, b, c, d gives b, c, a, d.
        var member = order[from];
        for (var place = from; place < to; place++)
        {
            order[place] = order[place + 1];
        }

        for (var place = from; place > to; place--)
        {
            order[place] = order[place - 1];
        }

        order[to] = member;
    }
}
