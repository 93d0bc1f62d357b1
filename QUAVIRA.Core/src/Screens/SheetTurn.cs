namespace QUAVIRA.Core.Screens;

/// <summary>
/// Where the sheet turns to from the current book.
/// </summary>
/// <param name="Next">The turned-to book, or <see cref="SheetBook.None"/> to stay put.</param>
/// <param name="Member">The member the turned-to book shows, or any negative value to keep the member.</param>
/// <param name="Close">Whether the sheet closed instead of turning.</param>
public readonly record struct SheetTurn(SheetBook Next, int Member, bool Close)
{
    /// <summary>
    /// Gets the result that stays on the current book.
    /// </summary>
    public static SheetTurn Stay => new(SheetBook.None, -1, false);

    /// <summary>
    /// Gets the result that closes the sheet.
    /// </summary>
    public static SheetTurn Closed => new(SheetBook.None, -1, true);

    /// <summary>
    /// Gets a value indicating whether the sheet stays on the current book.
    /// </summary>
    public bool Stays => Next == SheetBook.None && !Close;
}
