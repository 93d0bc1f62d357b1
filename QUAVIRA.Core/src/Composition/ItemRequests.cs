/*
 * Carries out a party member's item, prop, switch, crate and trap requests through the seam
 * interface, and drops items into the level. Most requests follow one pattern. Send raises the
 * member's action lock. Examine runs first, and the real action (GetItem, HitSwitch,
 * SmashTheCrate) runs only when Examine returns -1. Acknowledge then puts the member into ready
 * mode 36 with the inspection details when a kind came back, and it always releases the lock.
 * Disarm releases the lock itself instead of calling Acknowledge.
 */
using QUAVIRA.Core.PartyMovement;
using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.Fight;

namespace QUAVIRA.Core.Composition;

/// Asks the level for an item, and looks at one: trap, plaque, item and crate requests.
public sealed unsafe class ItemRequests
{
    public ItemRequests(PartyControls controls, PartyMotion motion, CreatureTable table, IItemRequestSeams seams)
    {
        _controls = controls;
        _motion = motion;
        _table = table;
        _seams = seams;
    }

    /// <summary>
    /// GetItem receives only the tag's low 16 bits, so a tag of 0x0003_0005 becomes 5; Examine and
    /// Acknowledge still receive the full tag.
    /// </summary>
    public void RequestItem(int member, int tag, int how)
    {
        // A tag that no longer maps to an object is ignored outright.
        if (!_seams.ObjectExists(tag))
        {
            return;
        }

        Send(member);
        var kind = _seams.Examine(member, tag, -1, out var level);
        if (kind == -1)
        {
            _seams.GetItem(member, tag & Slot, how);
        }

        Acknowledge(member, tag, kind, level);
    }

    /// The member's eyes only - reading a prop without touching it.
    public void Inspect(int member, int tag)
    {
        Send(member);
        var kind = _seams.Examine(member, tag, -1, out var level);
        Acknowledge(member, tag, kind, level);
    }

    public void HitSwitch(int member, int tag)
    {
        Send(member);
        // In mode 17 the member's Data entry holds a slot, and both Examine and the switch seam
        // receive it; in any other mode they receive -1.
        var steward = _controls.Modes[member] == 17 ? _controls.Data[member] : -1;
        var level = 0;
        var kind = -1;
        // A tag with the sign bit set skips Examine, so kind stays -1, level stays 0 and the
        // switch is hit directly.
        if ((tag & EntityBit) == 0)
        {
            kind = _seams.Examine(member, tag, steward, out level);
        }
        if (kind == -1)
        {
            _seams.HitSwitch(member, tag, steward, 0);
        }

        // Runs whatever the switch did, so using up the held item can end mode 17 before
        // Acknowledge sets the next mode.
        UsedUp(member, steward);
        Acknowledge(member, tag, kind, level);
    }

    public void UseTold(int member)
    {
        UsedUp(member, _controls.Data[member]);
    }

    /// <summary>
    /// Only in mode 17, and only when the seam reports 0 for the slot: it stores the load, clears
    /// CurrentItem and Data to -1, sets ready mode 21, then refreshes glow and cursor.
    /// </summary>
    private void UsedUp(int member, int slot)
    {
        if (_controls.Modes[member] == 17 && _seams.ItemIn(member, slot) == 0)
        {
            _seams.StoreLoad(member, _seams.Load(member));
            _table[member].CurrentItem = -1;
            _controls.Data[member] = -1;
            _controls.SetReadyMode(member, 21, 0, 1);
            _seams.BallGlow(member);
            _seams.ActionCursor(member);
        }
    }

    public void Smash(int member, int tag)
    {
        Send(member);
        // Despite its name this receives Examine's level output, which Acknowledge records as the
        // inspect level.
        var member_out = 0;
        var kind = -1;
        if ((tag & EntityBit) == 0)
        {
            kind = _seams.Examine(member, tag, -1, out member_out);
        }
        if (kind == -1)
        {
            _seams.SmashTheCrate(member, tag);
        }

        Acknowledge(member, tag, kind, member_out);
    }

    public void Disarm(int member, int tag, int practice, int flags)
    {
        Send(member);
        // Non-zero flags send the request to SetOff; zero flags send it to Disarm. Only a non-zero
        // result clears the member's DisarmLock.
        var disarmed = flags != 0 ? _seams.SetOff(member, tag, practice, flags) : _seams.Disarm(member, tag, practice);
        if (disarmed != 0)
        {
            _controls.DisarmLock[member] = 0;
        }

        _motion.ActionLock[member] = 0;
        _motion.PanelDirty[member] = true;
        _controls.PanelClear = 1;
    }

    /// <summary>
    /// A null instance is always dropped. A non-null one is refused only when its kind's type is
    /// Gold and its Charges are 0.
    /// </summary>
    public void DropItem(int kind, Vec3 at, InventoryItem? instance)
    {
        // A gold-typed instance with no count is refused outright.
        if (instance != null && _seams.ItemType(kind) == Gold && instance.Charges == 0)
        {
            return;
        }

        InventoryItem? carry = null;
        if (instance != null)
        {
            // The seam receives a new InventoryItem filled by CopyFrom, not the caller's instance.
            carry = new InventoryItem();
            carry.CopyFrom(instance);
        }
        _seams.Drop(kind, at, DropRadius, carry);
    }

    private void Send(int member)
    {
        _motion.ActionLock[member] = 1;
        _motion.PanelDirty[member] = true;
    }

    /// <summary>
    /// A negative kind means nothing was found to show. Then only the shared cleanup runs:
    /// PanelClear is set, the lock is released and the panel is marked dirty.
    /// </summary>
    private void Acknowledge(int member, int tag, int kind, int level)
    {
        if (kind >= 0)
        {
            _controls.SetReadyMode(member, 36, kind, 1);
            _controls.InspectLevel[member] = level;
            _controls.InspectTrap[member] = kind;
            _controls.InspectTag[member] = tag;
            _seams.BallGlow(member);
            _seams.ActionCursor(member);
        }

        _controls.PanelClear = 1;
        _motion.ActionLock[member] = 0;
        _motion.PanelDirty[member] = true;
    }

    private readonly PartyControls _controls;
    private readonly PartyMotion _motion;
    private readonly CreatureTable _table;
    private readonly IItemRequestSeams _seams;

    private const int NoTrap = -1;
    private const int NoSlot = -1;
    private const int EntityBit = unchecked((int)0x8000_0000);
    private const int Gold = 12;
    private const int DropRadius = 512;
    private const int Slot = 0xffff;
}
