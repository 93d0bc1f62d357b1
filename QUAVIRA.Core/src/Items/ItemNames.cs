/*
 * Chooses which of three names an item shows, the kind's, the kind's unknown name or the item's
 * own, and cuts the chosen bytes at their zero terminator.
 */
using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Fight;
using QUAVIRA.Core.Scripts;

namespace QUAVIRA.Core.Items;

public static class ItemNames
{
    private const int Identified = 4;
    private const int UniqueItem = 8;

    /// <summary>
    /// Holders numbered 6 and above are not party members, so only the kind name is shown.
    /// </summary>
    public static ShownName OfHeld(
        IReadOnlyList<PartyMember> party,
        int holder,
        int slot)
        => holder < 6
            ? OfInstance(party[holder].Items[slot], true)
            : ShownName.Kind;

    public static ShownName OfSlot(PartyMember member, int slot)
        => member is null ? ShownName.Kind : OfInstance(member.Items[slot], true);

    /// <summary>
    /// The item's own name shows when it is identified, or when it is unique and uniqueKnown is
    /// set.
    /// </summary>
    public static ShownName OfInstance(InventoryItem item, bool uniqueKnown = false)
        => (item.Flags & Identified) != 0
            || (uniqueKnown && (item.Flags & UniqueItem) != 0)
            ? ShownName.Instance
            : ShownName.Unknown;

    /// <summary>The name an item is shown at in the shop's pack, upper-cased
    /// when the item is known, and cut at its terminator.</summary>
    public static string InShop(PartyMember member, int slot, IReadOnlyList<ItemKind> kinds)
    {
        InventoryItem item = member.Items[slot];
        // In the shop a unique item always shows its own name, identified or not.
        bool shown = (item.Flags
            & (Identified | UniqueItem)) != 0;
        byte[] name = Text(
            shown ? ShownName.Instance : ShownName.Kind,
            kinds[item.Id], item).ToArray();
        if (shown) NpcReplyText.UpperCaseName(name);
        return System.Text.Encoding.Latin1.GetString(name);
    }

    public static ReadOnlySpan<byte> Text(ShownName name, ItemKind kind, InventoryItem item)
    {
        byte[] all = name is ShownName.Unknown ? kind.UnknownName
            : name is ShownName.Instance ? item.Name
            : kind.Name;
        // A name with no zero byte is used whole.
        int end = Array.IndexOf(all, (byte)0);
        return all.AsSpan(0, end < 0 ? all.Length : end);
    }
}
