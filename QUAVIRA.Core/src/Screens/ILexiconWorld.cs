/*
 * Declares the world facts the talk lexicon reads. These are party places and records, rows and
 * their leaders, active NPCs and whether a creature is in use. They also cover NPC keywords, who
 * talks with whom, and the steered and local player numbers.
 */
using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Scripts;
using QUAVIRA.Core.Physics;
using QUAVIRA.Core.Creatures;

namespace QUAVIRA.Core.Screens;

public interface ILexiconWorld
{
    int PartyCount { get; }

    int Member(int place);
    PartyMember Record(int member);
    int Row(int member);
    /// <summary>
    /// RowLeader takes a row number, such as one returned by Row.
    /// </summary>
    int RowLeader(int row);

    IReadOnlyList<int> ActiveNpcs { get; }
    bool InUse(int creature);

    ScriptStrings Keywords(int npc);
    bool TalksWith(int npc, int member);

    int Steered { get; }
    int LocalPlayer { get; }
}
