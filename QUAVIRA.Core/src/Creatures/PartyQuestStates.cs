using QUAVIRA.Core.Physics;
using QUAVIRA.Core.World;
using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Events;

namespace QUAVIRA.Core.Creatures;

/// <summary>
///   The quest world flags, the port of Monster::SetQuestStates. For the current spoke, every
///   party member in use whose quest flag shows the quest begun is checked; when the thing the
///   quest was about no longer exists, the spoke's world flag is set. The item and monster
///   searches stand behind seams.
/// </summary>
public sealed class PartyQuestStates
{
    private CreatureTable _table;

    private IReadOnlyList<PartyMember> _party;

    private WorldStates _states;

    private IQuestSeams _seams;

    private const byte Begun = 1;

    public PartyQuestStates(
        CreatureTable table,
        IReadOnlyList<PartyMember> party,
        WorldStates states,
        IQuestSeams seams)
    {
        _table = table;
        _party = party;
        _states = states;
        _seams = seams;
    }

    /// <summary>
    ///   SetQuestStates with its two early exits: not on a network client, and not while the
    ///   current spoke has no rules.
    /// </summary>
    public void Set(IReadOnlyList<int> members, bool multiPlayer, bool controller)
    {
        // && binds before ||: a multiplayer client returns, and so does a spoke with no rule
        // entry.
        if (multiPlayer && !controller || !Rules.TryGetValue(_states.Spoke, out ValueTuple<int, QuestSearch, int, int>[]? watched))
        {
            return;
        }

        // Each index in members is used for both the creature table and the party list, and
        // members not in use are skipped.
        foreach (int member in members.Where(m => _table[m].InUse != 0))
        {
            foreach ((int quest, QuestSearch search, int kind, int flag) in watched)
            {
                // Only a quest flag of exactly 1 is checked; any other value leaves the rule idle.
                if (_party[member].QuestFlags[quest] == Begun && Gone(search, kind))
                {
                    // The flag is only ever set here, never cleared, so repeated hits from several
                    // members change nothing.
                    _states[flag] = 1;
                }
            }
        }
    }

    /// <summary>
    ///   The disappearance test. A search target that still exists holds the flag; one that is
    ///   nowhere (or a rule without a search at all) is gone.
    /// </summary>
    private bool Gone(QuestSearch search, int kind)
    {
        return search switch
        {
            QuestSearch.Item => !_seams.ItemExists(kind),
            QuestSearch.Monster => !_seams.MonsterExists(kind),
            _ => true
        };
    }

    /// <summary>
    ///   The rule table, spoke by spoke: the quest each rule answers, the search kind, the
    ///   monster or item number (0 where the search has none — such a rule fires as soon as its
    ///   quest is begun), and the world flag it sets. A spoke holds one to four rules.
    /// </summary>
    private static readonly IReadOnlyDictionary<int, ValueTuple<int, QuestSearch, int, int>[]> Rules =
        new Dictionary<int, ValueTuple<int, QuestSearch, int, int>[]>
        {
            [0] = new[]
            {
                (1, QuestSearch.Item, 246, 25),
                (60, QuestSearch.Monster, 353, 50),
                (61, QuestSearch.Monster, 354, 51),
                (62, QuestSearch.Monster, 355, 52)
            },
            [1] = new[] { (28, QuestSearch.Item, 252, 100), (73, QuestSearch.Item, 851, 101) },
            [2] = new[] { (2, QuestSearch.Item, 247, 62) },
            [3] = new[]
            {
                (4, QuestSearch.Monster, 275, 40),
                (11, QuestSearch.None, 0, 39),
                (15, QuestSearch.None, 0, 46),
                (63, QuestSearch.Monster, 356, 60)
            },
            [4] = new[] { (64, QuestSearch.Monster, 357, 105) },
            [7] = new[] { (67, QuestSearch.Monster, 358, 30) },
            [8] = new[] { (71, QuestSearch.Monster, 361, 100) },
            [10] = new[] { (68, QuestSearch.Monster, 359, 80) },
            [11] = new[] { (70, QuestSearch.Monster, 360, 51), (72, QuestSearch.Monster, 362, 52) }
        };
}
