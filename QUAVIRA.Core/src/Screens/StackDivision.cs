using QUAVIRA.Core.Fight;
using QUAVIRA.Core.Sound;

namespace QUAVIRA.Core.Screens;

/// <summary>Splitting a charged item's charges into two stacks: the source keeps one part
/// and the copy the other, the thumb dragged along a fixed travel or the arrow buttons
/// stepping by one (with a sound per step). The copy loses flag bit 0. Press timers count
/// down on every turn that is not a drag; after OK or Cancel the screen closes once its
/// delay has run out.</summary>
public sealed class StackDivision
{
    private const int Travel = 71;
    private const int ArrowPress = 300;
    private const int ButtonPress = 1000;
    private const int CloseDelay = 300;

    private readonly InventoryItem _source;
    private readonly InventoryItem _copy;
    private readonly int _total;
    private readonly int[] _press = new int[4];                // arrow, other arrow, OK, Cancel
    private int? _dragOffset;                                  // grabbed thumb − pointer x
    private int _closing;                                      // ms left before closing

    public StackDivision(InventoryItem source, InventoryItem copy)
    {
        _source = source;
        _copy = copy;
        // Captured before any change: Left and Right always add up to this.
        _total = source.Charges;
        // The copy is filled first, since CopyFrom would bring back flag bit 0.
        copy.CopyFrom(source);
        copy.Flags &= 254;                                              // the copy loses bit 0
        // Starts mid travel: with 10 charges, thumb 35 gives Left = 10 − 11*35/71 = 5, Right 5.
        SetThumb(Travel / 2);
        // The split is written at once, so both items show it before OK.
        source.Charges = Left;
        copy.Charges = Right;
    }

    public int Thumb { get; private set; }
    public int Left { get; private set; }
    public int Right => _total - Left;
    public IReadOnlyList<int> Press => _press;

    /// <summary>One tick of the timers: every active one loses elapsedMs and ends at the
    /// moment it reaches zero; true when one ended now.</summary>
    public static bool UpdateButtons(int[] timers, int elapsedMs)
    {
        bool ended = false;
        for (int i = 0; i < timers.Length; i++)
            if (timers[i] != 0)
            {
                // Tested before the subtraction: a timer equal to elapsedMs counts as ended.
                ended |= timers[i] <= elapsedMs;
                timers[i] = timers[i] > elapsedMs ? timers[i] - elapsedMs : 0;
            }
        return ended;
    }

    /// <summary>One turn: true when the screen is done. Field 0 and 1 are the arrows,
    /// 2 the thumb, 3 OK and 4 Cancel.</summary>
    public bool Turn(ScreenPointer pointer, int field, int elapsedMs, SoundCues? sounds)
    {
        // While dragging, the press timers and the close delay do not run.
        if (_dragOffset is { } offset)
        {
            // The thumb follows the pointer from where it was grabbed until the release.
            if (pointer.Held) SetThumb(pointer.X + offset);
            else _dragOffset = null;
            return false;
        }
        UpdateButtons(_press, elapsedMs);          // only the non-zero ones change
        // Once OK or Cancel was pressed, clicks are ignored until the delay runs out.
        if (_closing > 0)
        {
            _closing -= elapsedMs;
            return _closing <= 0;
        }
        if (!pointer.Clicked) return false;
        switch (field)
        {
            // An arrow steps only while the side it takes from is not empty; field 0 moves one
            // charge from Right to Left.
            case 0 when Right > 0:
            // With zero charges neither arrow fires, so the division below never sees a zero
            // total.
            case 1 when Left > 0:
                sounds?.Play(23);
                Left += field == 0 ? 1 : -1;
                // The thumb is placed back from Left: 10 charges, Left 6 gives 71 − 60/10... = 71
                // − 42 = 29, and SetThumb(29) gives Left 6 again.
                Thumb = Travel - Left * Travel / _total;
                _press[field] = ArrowPress;
                break;
            case 2:
                // The offset keeps the thumb from jumping under the pointer when grabbed.
                _dragOffset = Thumb - pointer.X;        // grab where it was held
                SetThumb(Thumb);
                break;
            case 3:
            case 4:
            {
                sounds?.Play(23);
                if (field == 3)
                {
                    _source.Charges = Left;
                    _copy.Charges = Right;
                }
                // Cancel — and an OK with an empty side — gives everything back and
                // clears the copy's id.
                if (field == 4 || Left == 0 || Right == 0)
                {
                    _source.Charges = _total;
                    _copy.Id = 0;
                }
                // OK is field 3 and Cancel field 4, so they use press slots 2 and 3.
                _press[field - 1] = ButtonPress;
                _closing = CloseDelay;
                break;
            }
        }
        return false;
    }

    /// <summary>Move the thumb to an offset, clamped to the travel; Left is derived:
    /// Left = total − (total+1)*Thumb/Travel clamped to [0, total].</summary>
    private void SetThumb(int offset)
    {
        Thumb = Math.Clamp(offset, 0, Travel);
        // total+1 lets the far end reach 0: 10 charges, thumb 71 gives 10 − 11 = −1, clamped to 0;
        // thumb 0 gives 10.
        Left = Math.Clamp(_total - (_total + 1) * Thumb / Travel, 0, _total);
    }
}
