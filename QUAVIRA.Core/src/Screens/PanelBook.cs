namespace QUAVIRA.Core.Screens
{
    /// <summary>
    /// Brings a panel book (<see cref="SheetBook"/>) up to the <see cref="ISheetBook"/> face:
    /// each turn it lays out the party's and the book's fields, reads the pointer, and carries
    /// out either the deed the panel is waiting on or the command the panel makes of the pick.
    /// </summary>
    public sealed class PanelBook : ISheetBook
    {
        SheetBook _book;
        int _member;
        ISheetParty _party;
        SheetPanel _panel;
        ISheetLayout _layout;

        public PanelBook(SheetBook book, int member, ISheetParty party, SheetPanel panel, ISheetLayout layout)
        {
            _book = book;
            _member = member;
            _party = party;
            _panel = panel;
            _layout = layout;
            // Until the first Turn, Layout holds no fields and LastPick is the default.
            Layout = ScreenLayout.Empty;
        }
        public SheetBook Book => _book;
        public int Member => _member;
        public ScreenLayout Layout { get; private set; }
        public SheetPick LastPick { get; private set; }
        public SheetTurn Turn(ScreenPointer pointer, int elapsedMs)
        {
            // Timers move on before the waiting deed is asked for, within the same turn.
            _panel.CountDown(elapsedMs);
            // The party first, then whatever the book shows
            var fields = new System.Collections.Generic.List<ScreenElement>();
            // Party fields go into the list first and book fields after, and Pick sees them all as
            // one layout.
            _layout.PartyFields(fields, _party, _member);
            _layout.BookFields(fields, _party, _member, _panel, _book);
            // Layout and LastPick are replaced every turn, even when a waiting deed ends the turn.
            Layout = new ScreenLayout(fields);
            LastPick = _layout.Pick(Layout, pointer);
            // A deed the panel is waiting on comes first
            if (_panel.WaitingDeed(_member, elapsedMs) is { } waiting)
                return waiting;
            // Field 0 counts as no pick, and a command that returns null leaves the book on Stay.
            if (LastPick.Field is not 0)
            {
                return _panel.Command(_book, _member, LastPick, pointer) ?? SheetTurn.Stay;
            }
            return SheetTurn.Stay;
        }
    }
}
