using QUAVIRA.Core.Sound;

namespace QUAVIRA.Core.Screens;

/// <summary>
/// The live character sheet: the current sheet book, and its turns from one place to another.
/// </summary>
public sealed class MemberSheet
{
    /// <summary>
    /// The source the sheet is opening.
    /// </summary>
    private readonly Func<SheetBook, int, ISheetBook> _open;

    /// <summary>
    /// The member the sheet was first opened on.
    /// </summary>
    private readonly int _firstMember;

    /// <summary>
    /// The book the sheet was first opened at.
    /// </summary>
    private readonly SheetBook _firstBook;

    /// <summary>
    /// The sound cues, or <see langword="null"/>.
    /// </summary>
    private readonly SoundCues? _sounds;

    /// <summary>
    /// Initializes a new instance of the <see cref="MemberSheet"/> class.
    /// </summary>
    /// <param name="member">The opening member.</param>
    /// <param name="book">The opening book.</param>
    /// <param name="open">The source.</param>
    /// <param name="sounds">The sound cues.</param>
    public MemberSheet(int member, SheetBook book, Func<SheetBook, int, ISheetBook> open, SoundCues? sounds = null)
    {
        _sounds = sounds;
        _open = open;
        _firstMember = member;
        _firstBook = book;
        // The first book is opened here through the source, so Current is filled before any turn.
        Current = open(book, member);
    }

    /// <summary>
    /// Gets the current sheet book.
    /// </summary>
    public ISheetBook Current { get; private set; }

    /// <summary>
    /// Gets a value indicating whether the sheet closed.
    /// </summary>
    public bool Closed { get; private set; }

    /// <summary>
    /// Gets a value indicating whether the member or the book moved since the open.
    /// </summary>
    public bool Moved { get; private set; }

    /// <summary>
    /// Gets the reporter of the member the sheet leaves.
    /// </summary>
    public Action<int>? Left { get; init; }

    /// <summary>
    /// Reads the input and turns the sheet when a result says so.
    /// </summary>
    /// <param name="pointer">The pointed input.</param>
    /// <param name="elapsedMs">The elapsed time.</param>
    public void Turn(ScreenPointer pointer, int elapsedMs)
    {
        // Once closed, turns are ignored and Current stays on the last book.
        if (Closed)
        {
            return;
        }

        SheetTurn turn = Current.Turn(pointer, elapsedMs);
        if (turn.Stays)
        {
            return;
        }

        // Left hears the member being left before Current is replaced; a book turn that keeps the
        // member reports nothing.
        if (turn.Close || turn.Member >= 0)
        {
            Left?.Invoke(Current.Member);
        }

        if (turn.Close)
        {
            Closed = true;
            // Only the final book and member are compared with the first ones, so turning away and
            // back counts as not moved.
            Moved = Current.Member != _firstMember || Current.Book != _firstBook;
            return;
        }

        if (turn.Member >= 0)
        {
            // The cue sounds only on a member change, not on a plain book turn.
            _sounds?.Play(43);
        }

        int member = turn.Member >= 0 ? turn.Member : Current.Member;
        Current = _open(turn.Next, member);
    }

    /// <summary>
    /// Closes the sheet directly, without a turn.
    /// </summary>
    public void Close()
    {
        // A direct close always counts as moved and reports nothing to Left.
        Closed = true;
        Moved = true;
    }
}
