namespace QUAVIRA.Core.Screens;

/// <summary>
/// The item box on one character's stats sheet: the operations the item in one slot allows
/// (leave, drop, read, divide, gather, use, identify, repair), each carried out a short press
/// after it is picked.
/// </summary>
public sealed class ItemBox
{
    /// <summary>
    /// Press frame 200 ms, delay before a picked operation runs 300 ms, hold after the slot empties
    /// 2000 ms; NoWait marks no pending operation; one press counter per operation value.
    /// </summary>
    const int OperationPress = 200, Wait = 300, GoneWait = 2000, NoWait = -1, Operations = 8;

    const short FirstWorn = 60;

    public ScreenLayout Layout { get; private set; } = ScreenLayout.Empty;

    /// <summary>Each operation's remaining press time.</summary>
    readonly int[] _press = new int[Operations];
    int _waiting = NoWait, _waitingMs;

    /// <param name="member">The character whose sheet the box is open from.</param>
    /// <param name="record">Whose slot the box holds.</param>
    /// <param name="slot">The slot it edits.</param>
    /// <param name="items">The carry table.</param>
    /// <param name="use">Invokes the item from its box.</param>
    /// <param name="skills">The identify and repair answers.</param>
    /// <param name="panel">The panel's countdowns, advanced through the box.</param>
    /// <param name="layout">Draws the frame.</param>
    public ItemBox(int member, QUAVIRA.Core.Characters.PartyMember record, int slot, SheetItems items, QUAVIRA.Core.Items.ItemUse? use, QUAVIRA.Core.Items.ItemSkills? skills, SheetPanel panel, ISheetLayout layout, IItemBoxSeams seams)
    {
        _member = member;
        _record = record;
        _slot = slot;
        _kind = record.Items[slot].Id;
        _items = items;
        _use = use;
        _skills = skills;
        _panel = panel;
        _layout = layout;
        _seams = seams;
    }

    readonly int _member;
    readonly QUAVIRA.Core.Characters.PartyMember _record;
    readonly int _slot, _kind;
    readonly SheetItems _items;
    readonly QUAVIRA.Core.Items.ItemUse? _use;
    readonly QUAVIRA.Core.Items.ItemSkills? _skills;
    readonly SheetPanel _panel;
    readonly ISheetLayout _layout;
    readonly IItemBoxSeams _seams;

    /// <summary>The text page the READ operation opens.</summary>
    public StatText? Page { get; private set; }

    /// <summary>The notice a selected skill's try-board step left this press, if it left one.</summary>
    public QUAVIRA.Core.Items.ItemNotice? Notice => _skills?.Board.Current;

    /// <summary>What the skills' try-board last taught, if anything.</summary>
    public (string Name, string Try)? Taught => _skills?.Board.Taught;

    /// <summary>The divide panel an open DIVIDE press left over the sheet; it goes once its
    /// turn reports done.</summary>
    public StackDivision? Division { get; private set; }

    /// <summary>The slot this box holds.</summary>
    public int Slot => _slot;

    /// <summary>Whether the holder may use what this slot holds.</summary>
    public bool Usable => _items.Equipment.MayUse(_record, _record.Items[_slot].Id);

    /// <summary>True once the box closed and left the slot as it is.</summary>
    public bool Closed { get; private set; }

    /// <summary>The last pick over the box.</summary>
    public SheetPick LastPick { get; private set; }

    /// <summary>The operations the box offers the held item, row order first.</summary>
    public IReadOnlyList<ItemOperation> Offered()
    {
        // Enum.GetValues returns the members sorted by value, so row order is the ItemOperation
        // value order.
        return [.. Enum.GetValues<ItemOperation>().Where(Offers)];
    }

    /// <summary>Whether one operation shows.</summary>
    public bool Offers(ItemOperation operation)
    {
        var item = _record.Items[_slot];
        var kind = _items.Kinds[item.Id];
        // LEAVE ITEM, the Close operation, always shows.
        if (operation == ItemOperation.Close) return true;
        // A category-12 item with no charges offers nothing but LEAVE ITEM.
        if (kind.Category == 12 && item.Charges == 0) return false;
        bool divisible = (kind.Flags & 0x10) != 0;
        return operation switch
        {
            ItemOperation.Drop => (item.Flags & 1) == 0,
            ItemOperation.Read => kind.TextId > 0,
            ItemOperation.Divide => divisible && item.Charges >= 2,
            ItemOperation.GatherAll => divisible,
            ItemOperation.Use => _items.Equipment.Restricted(_record, item.Id) < 1 && kind.InvokeKind > 0 && (item.Flags & 0x10) == 0 && _record.Petrified == 0,
            ItemOperation.Identify => _skills != null && (item.Flags & 4) == 0 && _record.SkillPoints[25] > 0
            && _record.Petrified == 0,
            ItemOperation.Repair => _skills != null && kind.Durability.Count * kind.Durability.Sides + kind.Durability.Bonus
            - item.Condition > 0 && _record.SkillPoints[24] > 0 && _record.Petrified == 0,
            _ => false
        };
    }

    /// <summary>One frame.</summary>
    public void Turn(ScreenPointer pointer, int elapsedMs)
    {
        // Panel and try-board countdowns advance every frame, even while a page or a divide panel
        // owns the box.
        _panel.CountDown(elapsedMs);
        _skills?.Board.Tick(elapsedMs);
        var page = Page;
        // A queued text page takes the whole frame; no operation can be picked under it.
        if (page is { Queued: true })
        {
            TurnPage(page, pointer, elapsedMs);
            return;
        }
        if (Division is { } divide)
        {
            Layout = _layout.Division(divide);
            LastPick = _layout.Pick(Layout, pointer);
            // Field 0 means the pointer is over no field, passed on as -1; once the divide reports
            // done, the load is recomputed from the changed stacks.
            if (divide.Turn(pointer, LastPick.Field == 0 ? -1 : LastPick.Argument, elapsedMs, _panel.Sounds))
            { Division = null; _record.Carried = (short)_items.Inventory.Load(_record); }
            return;
        }
        // Press frames run down to zero and never go negative.
        for (int i = 0; i < _press.Length; i++) _press[i] = _press[i] > elapsedMs ? _press[i] - elapsedMs : 0;
        var elements = new List<ScreenElement>();
        _layout.ItemBox(elements, Offered(), _press);
        Layout = new ScreenLayout(elements);
        LastPick = _layout.Pick(Layout, pointer);
        // While an operation waits, clicks are ignored; leftover time past the wait is not carried
        // into the operation.
        if (_waiting != NoWait)
        {
            if (elapsedMs < _waitingMs) { _waitingMs -= elapsedMs; return; }
            Carry((ItemOperation)_waiting);
            return;
        }
        if (LastPick.Command != SheetCommand.BookElement || !pointer.Clicked) return;
        int operation = LastPick.Argument;
        // Operation values 5 and up are refused for a petrified holder before any sound or press
        // frame.
        if (operation >= 5 && _record.Petrified != 0)
        { _seams.Refuse(); return; }
        _panel.Sounds?.Play(23);
        // The pick argument indexes the press array directly, so it must stay below Operations.
        _press[operation] = OperationPress;
        _waiting = operation;
        _waitingMs = Wait;
    }

    void ReadText(int message)
    {
        // Message 0 means the kind has no text; without a font or a message nothing opens.
        if (message == 0) return;
        var font = _seams.PageFont;
        if (font == null) return;
        string? text = _seams.Message(message);
        if (text == null) return;
        (Page ??= new StatText(font)).Queue(text);
    }

    void TurnPage(StatText page, ScreenPointer pointer, int elapsedMs)
    {
        page.Turn(elapsedMs);
        var elements = new List<ScreenElement>();
        _layout.TextPage(elements, page.Pressed);
        Layout = new ScreenLayout(elements);
        LastPick = _layout.Pick(Layout, pointer);
        if (LastPick.Command == SheetCommand.TextPageTurn && pointer.Clicked) page.Press();
    }

    void Carry(ItemOperation operation)
    {
        var item = _record.Items[_slot];
        switch (operation)
        {
            case ItemOperation.Close:
                Closed = true;
                return;
            case ItemOperation.Drop:
                // The no-drop flag is checked again here; the box closes whether or not the drop
                // happened.
                if ((item.Flags & 1) == 0)   // FLAG_NO_DROP
                {
                    _seams.Drop(_member, item);
                    // A category-12 item in slot zero keeps its slot with its charges zeroed;
                    // anything else empties the slot.
                    if (_items.Kinds[item.Id].Category == 12 && _slot == 0) item.Charges = 0;
                    else item.Id = 0;
                    // Gold and load are recomputed from the slots once the dropped slot has
                    // changed.
                    _record.Gold = QUAVIRA.Core.Items.Inventory.GoldIn(_record);
                    _record.Carried = (short)_items.Inventory.Load(_record);
                }
                Closed = true;
                return;
            case ItemOperation.Read:
                ReadText(_items.Kinds[item.Id].TextId);
                break;
            case ItemOperation.Divide:
                int fresh = _items.Inventory.FreeSlot(_record, item.Id);
                // FreeSlot returns -1 when no slot can take the split half.
                if (fresh == -1) _seams.PackFull();
                else Division = new StackDivision(item, _record.Items[fresh]);
                break;
            case ItemOperation.GatherAll:
                _items.Inventory.GroupStacks(_record, _slot);
                break;
            case ItemOperation.Use:
                _use?.Invoke(_record, _slot, true);
                break;
            case ItemOperation.Identify:
                _skills?.Identify(_record, _slot);
                break;
            case ItemOperation.Repair:
                _skills?.Repair(_record, _slot);
                break;
        }
        // Any carried operation clears the wait, so the next click can start another.
        _waiting = NoWait;
        _waitingMs = 0;
        // A taken stack empties the box; its close waits out the gone hold.
        if (_record.Items[_slot].Id == 0)
        {
            // NoWait + 1 is operation value zero, carried once the 2000 ms hold runs out.
            _waiting = NoWait + 1;
            _waitingMs = GoneWait;
        }
        // Drop sets the load itself and returns early; every other operation that reaches here
        // refreshes it.
        _record.Carried = (short)_items.Inventory.Load(_record);
    }
}
