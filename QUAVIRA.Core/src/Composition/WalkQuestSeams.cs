using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.Items;
namespace QUAVIRA.Core.Composition;

/// <summary>The quest ledger's seams: whether an item or a monster of a kind exists.</summary>
public sealed class WalkQuestSeams : IQuestSeams
{
    private WorldItems _items;
    private CreatureTable _creatures;
    public WalkQuestSeams(WorldItems items, CreatureTable creatures)
    { _items = items; _creatures = creatures; }

    public bool ItemExists(int kind) => _items.Exists(kind);

    /// <summary>
    /// The monster test is delegated to CreatureExit over the table given at construction.
    /// </summary>
    public bool MonsterExists(int kind) => CreatureExit.Exists(_creatures, kind);
}
