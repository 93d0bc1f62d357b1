using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Fight;
using QUAVIRA.Core.Items;
using QUAVIRA.Core.Screens;

namespace QUAVIRA.Content.Saves;

/// <summary>Returns each listed roster member home after an adventure. His home town is reset, his quest items are dropped, his equipment is worn again and his natural weapons are remade. The adventure fields of his record are then cleared.</summary>
public static class RosterReset
{
    private const int PackEnd = 56;
    private const int WornStart = 60;
    private const int NaturalWeapons = 4;

    /// <summary>The record ranges that hold adventure state.</summary>
    private static readonly IReadOnlyList<(int Offset, int Length)> Cleared =
    [
        (7848, 0x300), (7398, 0x100), (7654, 0xC0), (10155, 15), (10132, 8), (10140, 15), (10184, 32),
    ];

    /// <summary>Every listed roster slot whose record belongs to it: the home town, the quest items, the equipment, the natural weapons and the adventure fields.</summary>
    public static void Run(RosterFile roster, IReadOnlyList<ItemKind> kinds, Equipment equipment,
                           ItemMaker maker)
    {
        foreach (var slot in RosterRules.Listed(roster))
        {
            var member = roster.Read(slot);
            // A record whose own slot differs does not belong to this slot, so it is left
            // unchanged, adventure fields included.
            if (member.RosterSlot != slot)
                continue;
            member.HomeTown = 0;
            DropQuestItems(member, kinds);
            equipment.Wear(member);
            // Items 1 to 4 are made into slots 56 to 59, so natural weapons read from the save are discarded.
            for (int i = 0; i < NaturalWeapons; i++)
                maker.Make(member.Items[PackEnd + i], 1 + i, MakeMode.Whole);
            roster.WriteRecord(slot, member);
            // Clearing runs after the write, so the cleared ranges end as zero whatever the member
            // held there.
            roster.EditRecord(slot, ClearAdventureFields);
        }
    }
    // A quest item is an item whose kind has flag bit 1 set; slots 56 to 59 keep theirs.
    private static void DropQuestItems(PartyMember member, IReadOnlyList<ItemKind> kinds)
    {
        for (int i = 0; i < Equipment.Slots; i++)
        {
            var slot = member.Items[i];
            // An id of zero, or one past the end of the kind table, never counts as a quest item.
            bool quest = slot.Id > 0 && slot.Id < kinds.Count &&
                         (kinds[(int)slot.Id].Flags & 1) != 0;
            if ((i < PackEnd || i >= WornStart) && quest)
                slot.Id = 0;
        }
    }
    private static void ClearAdventureFields(byte[] record)
    {
        // The record must hold at least 10216 bytes, the end of the range at 10184 of 32, or
        // Array.Clear throws.
        foreach (var (offset, length) in Cleared)
            Array.Clear(record, offset, length);
    }
}
