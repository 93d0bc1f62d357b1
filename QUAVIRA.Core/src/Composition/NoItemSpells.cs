/*
 * Singleton item-spell index answering -1, no spell, for every item id.
 */
using QUAVIRA.Core.Items;

namespace QUAVIRA.Core.Composition;

public sealed class NoItemSpells : IItemSpellIndex
{
    public static NoItemSpells Instance { get; } = new();
    private NoItemSpells() { }
    public int ItemSpell(int id) => -1;
}
