/*
 * Keeps a cursor over the items an NPC offers a party member, rebuilt from NpcTrade.ShopSlots on
 * each open, list choice and scroll. Scroll re-finds the held item after the rebuild, then moves
 * and wraps the cursor.
 */
using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.Fight;
using QUAVIRA.Core.Items;
using QUAVIRA.Core.Scripts;

namespace QUAVIRA.Core.Composition;

public sealed class WalkTradeList(CreatureTable table, NpcTalk npc, IReadOnlyList<ItemKind> kinds)
{
    private readonly List<int> _items = [];
    /// <summary>
    /// Indexed by member, so member must be 0 to 5.
    /// </summary>
    private readonly int[] _listKinds = new int[6];
    public int Npc { get; private set; } = -1;
    public int Index { get; private set; }
    public int Count => _items.Count;
    public int ListKind(int member) => _listKinds[member];
    public int Picked => Index >= 0 && Index < _items.Count ? _items[Index] : -1;

    public void Open(int member, int npcSlot)
    {
        Npc = npcSlot;
        Index = 0;
        Rebuild(member);
    }

    public void Choose(int member, int list)
    {
        _listKinds[member] = list;
        Index = 0;
        Scroll(member, 0);
    }

    public void Scroll(int member, int step)
    {
        var held = Index > 0 && Index < _items.Count ? _items[Index] : -1;
        Rebuild(member);
        if (held != -1)
        {
            var found = _items.IndexOf(held);
            Index = found < 0 || found >= _items.Count ? 0 : found;
        }
        // With 5 items, index 0 and step -1 give (0 - 1 + 5) % 5 = 4; an empty list leaves 0.
        Index = _items.Count > 0 ? (Index + step + _items.Count) % _items.Count : 0;
    }

    private void Rebuild(int member)
    {
        _items.Clear();
        if (Npc >= 0) _items.AddRange(NpcTrade.ShopSlots(table[Npc], npc.Record(member), kinds, _listKinds[member]));
    }
}
