/*
 * Lets a player lift one item at a time from a member's pack cells or worn slots, then put it
 * down, merge it into a matching stack, swap it with a worn item or hand it to another member. The
 * lifted item lives in the one shared Held copy, and HeldSlot records where it came from; PickUp
 * sets both, and DropHeld resets both, so HeldSlot is None whenever Held.Id is 0. SelectPackSlot
 * and SelectWornSlot choose among PickUp, TryToGroup, PutDown, PlaceHeld and the swap. Pointer,
 * refusal and redraw effects go through the seams interface, and Equipment.Wear is run again after
 * worn slots change.
 */
using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Fight;

namespace QUAVIRA.Core.Items;

public sealed class ItemDrag
{
    private readonly IReadOnlyList<ItemKind> _kinds;
    private readonly IReadOnlyList<IconSize> _icons;
    private readonly Equipment _equipment;
    private readonly Inventory _inventory;
    private readonly IItemDragSeams _seams;

    public const short PackType = 13;
    public const int None = -1;
    /// <summary>
    /// Bits of InventoryItem.Flags; Stacks, by contrast, is tested against ItemKind.Flags.
    /// </summary>
    private const byte Equipped = 0x01, Cursed = 0x02, Unique = 0x08, Bonus = 0x04;
    private const int Stacks = 0x10;
    private const int GoldCategory = 12;

    public ItemDrag(
        IReadOnlyList<ItemKind> kinds,
        IReadOnlyList<IconSize> icons,
        Equipment equipment,
        Inventory inventory,
        IItemDragSeams seams)
    {
        _kinds = kinds; _icons = icons; _equipment = equipment; _inventory = inventory; _seams = seams;
        Held = new InventoryItem();
        HeldSlot = None;
    }

    public InventoryItem Held { get; }
    public int HeldSlot;

    public void PickUp(PartyMember member, int slot)
    {
        InventoryItem item = member.Items[slot];
        short kind = item.Id;
        if (kind == 0) return;
        // gold in the first slot keeps its place; only its coins are lifted
        bool minted = _kinds[kind].Category == GoldCategory && slot == 0;
        // Gold in slot 0 with no coins gives nothing to lift.
        if (minted && item.Charges == 0) return;
        Held.CopyFrom(item);
        // Only the lifted copy loses the equipped bit; the source slot's flags are left as they
        // were.
        Held.Flags &= unchecked((byte)~Equipped);
        // Gold keeps its Id with zero charges so slot 0 stays a gold slot; any other item is
        // emptied by setting its Id to 0.
        if (minted) item.Charges = 0; else item.Id = 0;
        HeldSlot = slot;
        _seams.HoldPointer(slot, kind);
    }

    public int PutDown(PartyMember member, int cell)
    {
        // Returns 0 when nothing is held or the item was placed, and -1 after a refusal because
        // the icon's footprint does not fit at the cell.
        if (HeldSlot == None) return 0;
        // The footprint comes from the kind's Icon index into the icon sizes.
        IconSize size = _icons[_kinds[Held.Id].Icon];
        if (!_inventory.Grid.Fits(cell, size.Width, size.Height))
        {
            _seams.Refuse();
            return -1;
        }
        PlaceHeld(member, cell);
        _seams.ReleasePointer();
        return 0;
    }

    public int PutDownWorn(PartyMember member, int slot)
    {
        // No fit or wear check is made here, so the caller must already have accepted the slot.
        if (HeldSlot != None)
        {
            PlaceHeld(member, slot);
            _seams.ReleasePointer();
        }
        return 0;
    }

    public void SelectPackSlot(PartyMember member, int slot, int pointedCell)
    {
        short kind = member.Items[slot].Id;
        if (HeldSlot == None)
        {
            // With nothing held, an empty slot is ignored and a pack kind is opened or closed
            // rather than lifted.
            if (kind == 0) return;
            if (_kinds[kind].Category == PackType) { _seams.TogglePack(slot); return; }
            PickUp(member, slot);
            return;
        }
        // With something held, an occupied slot can only take it by merging, and an empty slot
        // only through a pointed cell from 0 to 55; the uint cast sends None and other negatives
        // to the refusal.
        if (kind != 0)
        {
            if (TryToGroup(member, slot)) return;
        }
        else if ((uint)pointedCell < 56u)
        {
            PutDown(member, pointedCell);
            return;
        }
        _seams.Refuse();
    }

    public void SelectWornSlot(PartyMember member, int slot)
    {
        _seams.NewEquipment(false);
        _seams.NoteRobes();
        InventoryItem item = member.Items[slot];
        short kind = item.Id;
        if (HeldSlot == None)
        {
            if (kind == 0) return;
            // A cursed worn item cannot be taken off.
            if ((item.Flags & Cursed) != 0) { _seams.Refuse(); return; }
            PickUp(member, slot);
            Dress(member, slot);
            return;
        }
        if (kind != 0)
        {
            if (TryToGroup(member, slot)) return;
            // A swap needs the worn item uncursed and MayWear to return 0 for the held item.
            if ((item.Flags & Cursed) != 0 || _equipment.MayWear(member, slot, HeldSlot, Held.Id) != 0)
            {
                _seams.Refuse();
                return;
            }
            // The slot's old contents go into Held without the equipped bit, while HeldSlot keeps
            // the slot the first item came from.
            InventoryItem taken = item.Copy();
            item.CopyFrom(Held);
            Held.CopyFrom(taken);
            Held.Flags &= unchecked((byte)~Equipped);
            _seams.HoldPointer(slot, kind);
        }
        else
        {
            if (_equipment.MayWear(member, slot, HeldSlot, Held.Id) != 0) { _seams.Refuse(); return; }
            PlaceHeld(member, slot);
            _seams.RestorePointer();
        }
        Dress(member, slot);
        // Putting on a cursed item still succeeds, but the refusal signal is given.
        if ((member.Items[slot].Flags & Cursed) != 0) _seams.Refuse();
    }

    public bool TryToGroup(PartyMember member, int slot)
    {
        if (slot == None) return false;
        InventoryItem target = member.Items[slot];
        short kind = target.Id;
        // Merging needs the same Id and a kind flagged Stacks; both items must be unique or
        // neither, and unique ones must also match by SameMake.
        if (kind == 0 || HeldSlot == None || Held.Id != kind) return false;
        if ((_kinds[kind].Flags & Stacks) == 0) return false;
        bool each = (target.Flags & Unique) != 0;
        if (each != ((Held.Flags & Unique) != 0)) return false;
        if (each && !target.SameMake(Held)) return false;
        if ((Held.Flags & Bonus) != 0) target.Flags |= Bonus;
        // Charges add up, so 5 held onto 3 leaves 8, and the bonus bit carries over to the target.
        target.Charges += Held.Charges;
        DropHeld();
        _seams.ReleasePointer();
        // The target may be a worn slot, so the worn equipment is worked out again.
        _equipment.Wear(member);
        return true;
    }

    public void Give(
        PartyMember giver,
        PartyMember receiver,
        int receiverNumber,
        bool statusScreen)
    {
        short kind = Held.Id;
        if (kind == 0) return;
        if (ReferenceEquals(giver, receiver)) { _seams.Refuse(); return; }
        if ((Held.Flags & Equipped) != 0) { _seams.Refuse(); _seams.GiveLine(GiveResult.Equipped, None); return; }
        if (_kinds[kind].Category == PackType) { _seams.Refuse(); return; }
        if (HeldSlot == None) return;
        // The receiver's number is passed only from the status screen, otherwise None.
        int result = _inventory.Give(receiver, statusScreen ? receiverNumber : None, kind,
            ItemSource.Handed, Held, out _);
        // From the status screen the held item is let go whatever the result; elsewhere only when
        // the receiver took it (result 0 or more).
        bool done = statusScreen || result >= 0;
        if (result > None) _seams.GiveLine(GiveResult.Given, receiverNumber);
        else
        {
            _seams.Refuse();
            _seams.GiveLine(GiveResult.NotTaken, receiverNumber);
        }
        if (!done) return;
        DropHeld();
        _seams.ReleasePointer();
        // The giver's gold and load are counted again after the item leaves.
        giver.Gold = Inventory.GoldIn(giver);
        giver.Carried = (short)_inventory.Load(giver);
        _seams.SheetChanged();
    }

    private void PlaceHeld(PartyMember member, int slot)
    {
        member.Items[slot].CopyFrom(Held);
        DropHeld();
    }

    private void DropHeld()
    {
        HeldSlot = None;
        // Only the Id is cleared; Held's other fields stay until the next CopyFrom overwrites
        // them.
        Held.Id = 0;
    }

    private void Dress(PartyMember member, int slot)
    {
        _seams.NewEquipment(changed: true);
        _equipment.Wear(member);
        _seams.RedrawWorn(member, slot);
    }
}
