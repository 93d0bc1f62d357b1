using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Fight;
using QUAVIRA.Core.Items;

namespace QUAVIRA.Core.Screens;

/// <summary>
/// The data a character sheet's books read and write.
/// </summary>
public sealed record SheetItems(IReadOnlyList<ItemKind> Kinds, IReadOnlyList<IconSize> Icons,
    Inventory Inventory, Equipment Equipment, System.Func<PartyMember, int, string> Names,
    ItemUse Use, ItemSkills Skills);

/// <summary>
/// The Inventory book: the 8x7 grid of the pack and the worn slots. A grid cell holds a
/// backpack slot unless an oversized item spills into it. Wearing robes changes the
/// member's model.
///
/// <para>Pressing a field picks its item up. A second press puts the item down on another
/// pack field, on a worn slot, or on a member of the same group. With the hands free, a
/// right-click opens the item's box.</para>
/// </summary>
public sealed class InventoryBook : ISheetBook, IItemDragSeams
{
    /// <summary>
    /// Item indices 0-55 are the pack cells of the 8x7 grid. Worn slots start at 60.
    /// </summary>
    private const int FirstWorn = 60;

    private readonly ISheetParty _party;
    private readonly SheetPanel _panel;
    private readonly ISheetLayout _layout;
    private readonly SheetItems _items;
    private readonly ISheetSeams _seams;
    private readonly IItemBoxSeams _boxSeams;
    private readonly ItemDrag _drag;
    private readonly PartyMember _record;
    private ItemBox? _box;
    private (int X, int Y) _heldOffset;
    private bool _newEquipment;
    private bool _robed;
    private MemberModelAnimation? _model;
    private ScreenLayout _page = ScreenLayout.Empty;
    public SheetBook Book => SheetBook.Inventory;
    public int Member { get; }
    public ScreenLayout Layout { get; private set; } = ScreenLayout.Empty;
    public SheetPick LastPick { get; private set; }
    public int HeldSlot => _drag.HeldSlot;
    public InventoryItem Held => _drag.Held;
    /// <summary>Whether the member's pack is open, and the slot it was opened from.</summary>
    public (bool Open, int ByCell) OpenPack { get; private set; } = (false, -1);
    public ItemBox? Box => _box;
    /// <summary>The page the player sees: the grid beneath the open item box.</summary>
    public ScreenLayout Shown => _box is null ? Layout
        : new ScreenLayout(_page.Elements.Concat(_box.Layout.Elements).ToArray());

    public InventoryBook(int member, ISheetParty party, SheetPanel panel, ISheetLayout layout,
        SheetItems items, ISheetSeams seams, IItemBoxSeams boxSeams)
    {
        _boxSeams = boxSeams;
        Member = member;
        _party = party;
        _panel = panel;
        _layout = layout;
        _items = items;
        _seams = seams;
        _record = party.Record(member);
        // The sheet reads and trades the member's gold figure.
        _record.Gold = Inventory.GoldIn(_record);
        // Put on what is worn and note whether robes are among it.
        items.Equipment.Wear(_record);
        _robed = MemberForms.InRobes(_record, items.Kinds);
        _drag = new ItemDrag(items.Kinds, items.Icons, items.Equipment, items.Inventory, this);
    }

    public SheetTurn Turn(ScreenPointer pointer, int elapsedMs)
    {
        SheetTurn passed = Pass(pointer, elapsedMs);
        if (passed != SheetTurn.Stay) return passed;
        // Handled only on a pass that stays. The model loads on first need and is swapped only
        // when wearing robes flips.
        if (_newEquipment)
        {
            _newEquipment = false;
            _model ??= _seams.LoadModel(Member);
            if (MemberForms.InRobes(_record, _items.Kinds) != _robed)
            {
                _seams.ChangeModel(Member);
                _robed = MemberForms.InRobes(_record, _items.Kinds);
            }
        }
        _model?.Advance(_record, elapsedMs);
        return passed;
    }

    private SheetTurn Pass(ScreenPointer pointer, int elapsedMs)
    {
        // An open item box takes all input and its layout replaces Layout, while _page keeps the
        // grid so Shown can draw both.
        if (_box is not null)
        {
            _box.Turn(pointer, elapsedMs);
            Layout = _box.Layout;
            LastPick = _box.LastPick;
            // Dropped once closed, so the grid page returns on the next turn.
            if (_box.Closed) _box = null;
            return SheetTurn.Stay;
        }
        _panel.CountDown(elapsedMs);
        // Must run before the fields are named, because CellName and SlotAt read the grid.
        _items.Inventory.BuildGrid(_record);       // the grid as the painter reads it
        _record.Carried = (short)_items.Inventory.Load(_record); // the pane's load line
        List<ScreenElement> elements = [];
        _layout.PartyFields(elements, _party, Member);
        _layout.BookFields(elements, _party, Member, _panel, Book);
        _layout.Inventory(elements,
            [.. Enumerable.Range(0, 56).Select(CellName)],
            [.. Enumerable.Range(0, ClassicSheetLayout.WornSlots).Select(s => Name(FirstWorn + s))]);
        Layout = _page = new ScreenLayout(elements);
        SheetPick pick = _layout.Pick(Layout, pointer);
        LastPick = pick;
        // While a deed waits on its answer, that answer ends the pass.
        if (_panel.WaitingDeed(Member, elapsedMs) is { } answer) return answer;
        if (pick.Field == 0) return SheetTurn.Stay;
        // HeldSlot -1 means the hands are free.
        return _drag.HeldSlot == -1 ? Free(pick, pointer) : Holding(pick, pointer);
    }

    private SheetTurn Holding(SheetPick pick, ScreenPointer pointer)
    {
        bool open = pointer.Clicked || pointer.RightClicked;
        switch (pick.Command)
        {
            case SheetCommand.Member when pointer.Clicked:
                int receiver = _party.Member(pick.Argument);
                PartyMember target = _party.Record(receiver);
                // Items pass only between members of the same group.
                if (target.Group == _record.Group) _drag.Give(_record, target, receiver, true);
                else _seams.Refuse();
                break;
            case SheetCommand.PackCell when open:
                // The target cell is read at the pointer shifted by the held icon's offset.
                _drag.SelectPackSlot(_record, SlotAt(pick.Argument), _layout.PointedCell(pointer, _heldOffset.X, _heldOffset.Y));
                break;
            case SheetCommand.WornSlot when open:
                _drag.SelectWornSlot(_record, FirstWorn + pick.Argument);
                break;
        }
        return SheetTurn.Stay;
    }

    private SheetTurn Free(SheetPick pick, ScreenPointer pointer)
    {
        // Panel commands take precedence over the pack and worn fields.
        if (_panel.Command(Book, Member, pick, pointer) is { } panel) return panel;
        int slot;
        bool covered;
        switch (pick.Command)
        {
            case SheetCommand.PackCell:
                slot = SlotAt(pick.Argument);
                covered = Covered(pick.Argument);
                break;
            case SheetCommand.WornSlot:
                slot = FirstWorn + pick.Argument;
                covered = _record.Items[slot].Id != 0;
                break;
            default:
                return SheetTurn.Stay;
        }
        // A click picks up the slot. A right-click opens the item box, and only over an item.
        if (pointer.Clicked)
        {
            if (pick.Command == SheetCommand.PackCell) _drag.SelectPackSlot(_record, slot, _layout.PointedCell(pointer, _heldOffset.X, _heldOffset.Y));
            else _drag.SelectWornSlot(_record, slot);
        }
        else if (pointer.RightClicked && covered)
            _box = new ItemBox(Member, _record, slot, _items, _items.Use, _items.Skills, _panel, _layout, _boxSeams);
        return SheetTurn.Stay;
    }

    /// <summary>The slot whose item a grid cell shows. A cell showing no item names the
    /// cell itself.</summary>
    private int SlotAt(int cell)
    {
        // Grid is indexed [column, row], so cell 13 is column 5, row 1. An empty cell (-1) stands
        // for the pack slot with its own number.
        short slot = _items.Inventory.Grid[cell % 8, cell / 8];
        return slot == -1 ? cell : slot;
    }

    /// <summary>
    /// Returns -1 for out-of-range arguments and for fields without an item.
    /// </summary>
    public int ItemSlot(SheetCommand command, int argument) => command switch
    {
        SheetCommand.PackCell when argument is >= 0 and < 56 && Covered(argument) => SlotAt(argument),
        SheetCommand.WornSlot when argument >= 0 && argument < ClassicSheetLayout.WornSlots
            && _record.Items[FirstWorn + argument].Id != 0 => FirstWorn + argument,
        _ => -1,
    };

    public bool MayUse(int kind) => _items.Equipment.MayUse(_record, kind);

    /// <summary>Whether a grid cell shows an item (an oversized item covers several cells).</summary>
    private bool Covered(int cell) => _items.Inventory.Grid[cell % 8, cell / 8] != -1;

    /// <summary>The item name when the cell's grid entry is the cell itself, else empty.</summary>
    private string CellName(int cell)
    {
        short slot = _items.Inventory.Grid[cell % 8, cell / 8];
        // Only the cell whose entry names itself is labelled, so an oversized item's name shows
        // once.
        return slot == cell ? Name(slot) : "";
    }

    private string Name(int slot) => slot < 0 || slot >= _record.Items.Length || _record.Items[slot].Id == 0
        ? "" : _items.Names(_record, slot);

    /// <summary>
    /// The offset follows the icon size of the held kind and shifts the cell PointedCell reports.
    /// </summary>
    public void HoldPointer(int slot, int kind) =>
        _heldOffset = _layout.HeldOffset(_items.Icons[(int)_items.Kinds[kind].Icon]);

    /// <summary>Clears the held item's pointer offset.</summary>
    public void ReleasePointer() => _heldOffset = (0, 0);

    public void RestorePointer() { }

    public void Refuse() => _seams.Refuse();
    public void RedrawWorn(PartyMember member, int slot) { }
    /// <summary>
    /// Closing always resets the slot to -1.
    /// </summary>
    public void TogglePack(int slot) =>
        OpenPack = OpenPack.Open ? (false, -1) : (true, slot);

    public void GiveLine(GiveResult result, int receiver) => _party.Gave(result, receiver, Held);

    public void SheetChanged() { }
    /// <summary>
    /// Read and cleared by the next Turn that stays.
    /// </summary>
    public void NewEquipment(bool changed) => _newEquipment = changed;
    public void NoteRobes() => _robed = MemberForms.InRobes(_record, _items.Kinds);
}
