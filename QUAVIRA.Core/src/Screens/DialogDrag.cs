namespace QUAVIRA.Core.Screens;

/// <summary>
/// A dialog panel's drag of its scrollable part by its scroll bar.
/// </summary>
public sealed class DialogDrag
{
    private int _startY;
    private int _travel;

    /// <summary>Whether a drag is running.</summary>
    public bool Active { get; private set; }

    /// <summary>
    /// The drag's position in pixels.
    /// </summary>
    public int Pixels { get; private set; }

    /// <summary>The line the drag has settled at.</summary>
    public int FirstLine { get; private set; }

    /// <summary>
    /// The rows the dragged part holds.
    /// </summary>
    public int Rows { get; private set; } = 4;

    /// <summary>
    /// Starts a drag at the mouse's height; a trap's panel has the shorter travel and fewer rows.
    /// </summary>
    public void Begin(int mouseY, bool trap)
    {
        _startY = mouseY;
        // A trap's panel travels 68 pixels over 6 rows; any other panel travels 125 pixels over 10
        // rows.
        _travel = trap ? 68 : 125;
        Rows = trap ? 6 : 10;
        Active = true;
    }

    /// <summary>
    /// Follows the mouse while the button is held, within the drag's travel; a release ends the drag.
    /// </summary>
    public void Move(ScreenPointer pointer)
    {
        if (!pointer.Held)
        {
            // Releasing the button resets the drag to no travel and 4 rows.
            Active = false;
            Pixels = 0;
            FirstLine = 0;
            Rows = 4;
            return;
        }

        // Dragging upward counts as positive, clamped to the travel.
        Pixels = int.Clamp(_startY - pointer.Y, 0, _travel);
        // For a trap, min(68, 122) = 68, so FirstLine equals Pixels. Otherwise the scale is
        // 118/125, so 60 pixels give 56.
        FirstLine = Pixels * int.Min(_travel, 128 - Rows) / _travel;
    }
}
