using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.Fight;
using QUAVIRA.Core.Physics;
using QUAVIRA.Core.World;

namespace QUAVIRA.Core.Items;

/// <summary>
/// The take/return/give family: a member takes an item from a level
/// object, puts a kind back onto one, or hands a carried item to another
/// creature.  Items reach the receiver through <see cref="Hand"/> and
/// <see cref="Receive"/>.
/// </summary>
public sealed class ItemDeeds
{
    private const ushort Giving = 15;
    private const ushort PickingUp = 12;
    private const int ReadyToWork = 1;
    private const int PartySize = 6;
    private const int TakenWay = 1;
    private const int GiveSequence = 47;
    private const int NoItem = -1;
    private const int NoReceiver = -1;
    private const float PhaseScale = 0.0001f;
    private readonly LevelObjects objects;
    private readonly CreatureTable table;
    private readonly Party party;
    private readonly Inventory inventory;
    private readonly IInventorySeams inventorySeams;
    private readonly IItemDeedSeams seams;

    public ItemDeeds(LevelObjects objects, CreatureTable table, Party party,
        Inventory inventory, IInventorySeams inventorySeams, IItemDeedSeams seams)
    {
        this.objects = objects;
        this.table = table;
        this.party = party;
        this.inventory = inventory;
        this.inventorySeams = inventorySeams;
        this.seams = seams;
    }

    /// <summary>
    /// A ready member reaches a live object for its kind; a found stock
    /// starts the timed pickup action, is handed to the member, and the
    /// object leaves the world.
    /// </summary>
    public void GetItem(int member, int slot, int how)
    {
        Creature creature = table[member];
        // Action at or below 1 means the creature is free to start a pickup.
        if (creature.Action <= ReadyToWork)
        {
            LevelObject? target = objects[slot];
            if (target != null)
            {
                // Data holds the object's item kind; 0 means it carries none and no pickup starts.
                int kind = objects.Data[slot];
                if (kind == 0)
                {
                    return;
                }

                creature.Action = PickingUp;
                int ramp = seams.RampTime(member);
                creature.ActionArg = (short)PickingUp;
                // Example: ramp 2000 with multiplier 5000 gives 2000 × 0.5 = 1000; fractions are
                // cut by the cast.
                creature.PhaseClock =
                    (uint)(long)(ramp * (seams.PhaseMultiplier * PhaseScale));
                creature.Gait = 0;
                if (how == TakenWay)
                {
                    seams.NoteTaken();
                }

                seams.FreeOccupied(slot);
                // The kept instance is handed before the object and its extension are removed; a
                // null instance makes the receiver create a fresh item.
                Hand(member, kind, Receipt.PickedUp, target.KeptInstance);
                seams.RemoveItemExtension(slot);
                seams.RemoveObject(slot);
            }
        }
    }

    /// <summary>
    /// Puts a kind back from the item object named by
    /// <paramref name="tag"/>: a creature outside the party returns it
    /// through the restock seam, a party member receives it back.  The
    /// object leaves the world either way.
    /// </summary>
    public void ReturnItem(int mon, int tag)
    {
        if (!ObjectRef.Of(tag).IsItem)
        {
            return;
        }

        int slot = ObjectRef.Of(tag).Index;
        LevelObject? target = objects[slot];
        if (target == null)
        {
            return;
        }

        int kind = objects.Data[slot];
        if (kind == 0)
        {
            return;
        }

        // Indexes from 6 up are creatures outside the party.
        if (mon >= PartySize)
        {
            // A refused restock keeps the object in the world.
            if (!seams.Regrow(mon, kind))
            {
                return;
            }
        }
        else
        {
            Hand(mon, kind, Receipt.Returned, target.KeptInstance);
        }

        seams.RemoveObject(slot);
    }

    /// <summary>
    /// A ready member offers the carried item at <c>CurrentItem</c> to
    /// the receiver.  The animation plays; a party member takes the item
    /// through <see cref="Hand"/> and the giver's slot empties; any other
    /// receiver decides through the non-player offer, and a creature that
    /// is no non-player does not want it.  The give line runs either way.
    /// </summary>
    public void GiveItem(int giver, int receiver, int target)
    {
        if (receiver == NoReceiver || table[receiver].InUse == 0)
        {
            return;
        }

        Creature creature = table[giver];
        if (creature.Action > ReadyToWork)
        {
            return;
        }

        if (table[receiver].DeathState != 0 || target == NoReceiver
            || creature.CurrentItem == NoItem)
        {
            return;
        }

        int animation = seams.Animations.ReadyAnimation(giver, GiveSequence);
        int slot;
        int kind;
        GiveLine line;
        // For a party giver CurrentItem is a pack slot; for any other giver it is the kind itself
        // and the slot is 0.
        if (giver < PartySize)
        {
            slot = creature.CurrentItem;
            kind = party[giver].Items[slot].Id;
            line = GiveLine.MemberGives;
        }
        else
        {
            kind = creature.CurrentItem;
            slot = 0;
            line = GiveLine.CreatureGives;
        }

        creature.Action = Giving;
        creature.ActionArg = (short)Giving;
        // Gait carries the item value into the give action.
        creature.Gait = (short)creature.CurrentItem;
        creature.ActionAnimation = (short)animation;
        seams.Animations.PlayAnimation(giver, animation,
            seams.Animations.ReadyAnimation(giver, GiveSequence), -1, -1);

        if (receiver < PartySize)
        {
            // Copied before Remove clears the giver's slot, so the receiver gets the item's
            // charges and make.
            if (giver < PartySize)
            {
                Hand(receiver, kind, Receipt.Given, party[giver].Items[slot].Copy());
                // Removal by member number lets the giver's ready cursors and worn objects let go.
                inventory.Remove(giver, slot);
            }
            else
            {
                // A giver outside the party has no pack; the receiver gets a fresh item of the kind.
                Hand(receiver, kind, Receipt.Given, null);
            }
        }
        else if (table[receiver].Npc != null)
        {
            // A non-player receiver decides for itself; a refusal changes
            // the line.
            if (!seams.OfferToNpc(receiver, giver, slot))
            {
                line = GiveLine.Refused;
            }
        }
        else
        {
            line = GiveLine.NotWanted;
        }

        seams.GiveLine(giver, receiver, kind, line);
    }

    /// <summary>
    /// The local player's member takes the item through
    /// <see cref="Receive"/>; another player's member takes it through
    /// the gift seam.  <paramref name="instance"/> is the travelling
    /// item, if any.
    /// </summary>
    internal void Hand(int member, int kind, Receipt how, InventoryItem? instance)
    {
        // Only the local player's members change their pack here; others go over the gift seam.
        if (party[member].Player == seams.LocalPlayer)
        {
            Receive(member, kind, how, instance);
        }
        else
        {
            seams.SendGift(member, kind, how, instance);
        }
    }

    /// <summary>
    /// The member's pack takes the travelling item's kind — a fresh item,
    /// or the handed one — and the per-receipt lines follow: the stolen
    /// notice, the receipt line, and the wear-again offer for a returned
    /// item.
    /// </summary>
    public void Receive(int member, int kind, Receipt how, InventoryItem? instance)
    {
        // Outside the world the item is neither stored nor announced.
        if (!inventorySeams.LocalPlayerInWorld())
        {
            return;
        }

        PartyMember record = party[member];
        // A null instance means a fresh item of the kind is made.
        int slot = inventory.Give(record, member, kind,
            instance == null ? ItemSource.Found : ItemSource.Handed,
            instance, out int spill);
        // Spill is set only by the gold branch, so a positive value is the gold stored and the
        // gold lines follow.
        if (spill > 0)
        {
            // Slot is None when part of the gold was dropped for lack of room.
            if (slot >= 0)
            {
                inventorySeams.TellItem(member, slot);
            }

            if (how == Receipt.Stolen)
            {
                seams.ShowStolen(member, 0, spill);
            }

            // Receipt values up to Returned get a receipt line; later ones do not.
            if (how <= Receipt.Returned)
            {
                seams.ReceiptLine(member, how, kind, slot, spill);
            }

            return;
        }

        if (slot >= 0)
        {
            inventorySeams.TellItem(member, slot);
        }

        if (how == Receipt.Stolen)
        {
            seams.ShowStolen(member, slot, kind);
        }

        if (how <= Receipt.Returned)
        {
            seams.ReceiptLine(member, how, kind, slot, 0);
        }

        // The wear-again offer needs the slot the item landed in.
        if (how == Receipt.Returned && slot >= 0)
        {
            seams.WearAgain(member, kind, slot);
        }
    }
}
