using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.Fight;
using QUAVIRA.Core.Physics;

namespace QUAVIRA.Core.Items;

/// <summary>Spending of projectiles and charges: a party member's charge stack loses one charge while it still holds more than one, otherwise the item leaves the inventory and the quiver is re-dealt; a creature's charged or comes-back item is cleared from its hand or ammunition slot on a level-based chance roll.</summary>
public sealed class ChargeRules(
    IReadOnlyList<ItemKind> kinds,
    CreatureTable table,
    IReadOnlyList<PartyMember> party,
    Inventory inventory,
    WeaponChoice weapons,
    GameRandom random,
    IChargeSeams seams)
{
    /// <summary>
    /// Equipment index of the creature's hand item.
    /// </summary>
    private const int CreatureHand = 2;

    /// <summary>
    /// Equipment index of the creature's ammunition.
    /// </summary>
    private const int CreatureAmmunition = 4;

    /// <summary>Added to the creature's level for the chance roll.</summary>
    private const int ChanceBase = 4;

    /// <summary>
    /// Multiplies the chance divisor for category-2 (ammunition) kinds, making them three times
    /// less likely to be cleared.
    /// </summary>
    private const int AmmunitionChance = 3;

    /// <summary>The comes-back-forever style bit.</summary>
    private const byte ComesBack = 1 << 5;

    /// <summary>Spend the item in <paramref name="slot"/> of party member <paramref name="member"/>: a charge stack holding more than one charge loses one; otherwise the item is removed and the quiver refreshes. A kind mismatch or an unused slot is a no-op.</summary>
    public void SpendMember(int member, int slot, int kind)
    {
        // Indexes 0-5 are party members and higher ones are creatures. A slot of -1 means no slot.
        if (member >= 6 || slot == -1)
        {
            return;
        }

        PartyMember who = party[member];
        InventoryItem carried = who.Items[slot];
        // Flags bit 1 marks a slot in use.
        if (carried.Id != kind || (carried.Flags & 1) == 0)
        {
            return;
        }

        // Flags bit 16 marks a charged kind. The last charge removes the item instead of leaving a
        // stack of zero.
        if ((kinds[kind].Flags & 16) != 0 && carried.Charges > 1)
        {
            carried.Charges--;
            // Carried load is recomputed because the charge count changed.
            who.Carried = (short)inventory.Load(who);
            return;
        }

        table[member].ThrownWord = 0;
        inventory.Remove(member, slot);
        ReQuiver(member);
    }

    /// <summary>Spend a creature's item of <paramref name="kind"/>: only a charged or comes-back item of a creature holding something in hand is cleared, on a one in (level + 4) chance, tripled for ammunition. Party slots are a no-op.</summary>
    public void SpendCreature(int mon, int kind)
    {
        if (mon < 6)
        {
            return;
        }

        Creature creature = table[mon];
        if (creature.Type is null)
        {
            return;
        }

        ItemKind def = kinds[kind];
        // Level 5 gives one in 9, and one in 27 for ammunition.
        int chance = creature.Type.Level + ChanceBase;
        if (def.Category == 2)
        {
            chance *= AmmunitionChance;
        }

        // The random roll is taken only when the item is charged or comes back and the hand holds
        // something, thanks to short-circuiting.
        bool resolve = !((def.Flags & 16) == 0 && (def.StyleB & ComesBack) == 0 || creature.Equipment[CreatureHand] <= 0) && random.Next(chance) == 0;
        if (!resolve)
        {
            return;
        }

        // The weapon swap runs before the slot is cleared.
        weapons.SwapCreature(mon);
        creature.Equipment[def.Category == 2 ? CreatureAmmunition : CreatureHand] = -1;
        creature.ThrownWord = 0;
    }

    private void ReQuiver(int member)
    {
        // The quiver is re-dealt only for a member who readies here and whose table entry is in
        // use.
        if (seams.ReadiesHere(member) && table[member].InUse != 0)
        {
            weapons.ReQuiver(member);
        }
    }
}
