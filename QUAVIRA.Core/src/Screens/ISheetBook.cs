namespace QUAVIRA.Core.Screens;

/// <summary>
/// One book of the character sheet, showing one member.
/// </summary>
public interface ISheetBook
{
    /// <summary>
    /// Gets the book this is.
    /// </summary>
    SheetBook Book { get; }

    /// <summary>
    /// Gets the member the book shows.
    /// </summary>
    int Member { get; }

    /// <summary>
    /// Gets the book's screen layout.
    /// </summary>
    ScreenLayout Layout { get; }

    /// <summary>
    /// Gets the last pick made on the book.
    /// </summary>
    SheetPick LastPick { get; }

    /// <summary>
    /// Reads the input and tells where the sheet turns to.
    /// </summary>
    /// <param name="pointer">The pointed input.</param>
    /// <param name="elapsedMs">The elapsed time.</param>
    /// <returns>The turn.</returns>
    SheetTurn Turn(ScreenPointer pointer, int elapsedMs);

    /// <summary>
    /// Gets the layout that is shown.
    /// </summary>
    ScreenLayout Shown => Layout;
}
