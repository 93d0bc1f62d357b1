using QUAVIRA.Core.Collision;
using QUAVIRA.Core.Physics;
using QUAVIRA.Core.Walking;
using QUAVIRA.Core.World;

namespace QUAVIRA.Core.Creatures;

/// <summary>
///   The greet and goodbye scans, the port of GreetCharacter and GoodbyeCharacter. A creature
///   already talking is never asked; the NPC kinds that must see their target do, through
///   TargetSearch.Visible; a second greeting of the same member is not said; and the goodbyes
///   only for members with NpcGreeted set.
/// </summary>
public sealed class NpcReach
{
    private CreatureTable _creatures;

    private ObjectWorld _world;

    private TargetSearch _search;

    private ICreatureAiSeams _seams;

    public NpcReach(CreatureTable creatures, ObjectWorld world, TargetSearch search, ICreatureAiSeams seams)
    {
        _creatures = creatures;
        _world = world;
        _search = search;
        _seams = seams;
    }

    /// <summary>
    ///   SeesTarget: four kinds only must have the member in sight; everyone else answers for
    ///   free.
    /// </summary>
    public bool Sees(int npc, int member)
    {
        // Only species 21, 63, 66 and 80 pay for a visibility search; all others count as seeing
        // every member.
        return _creatures[npc].Species switch
        {
            21 or 63 or 66 or 80 => _search.Visible(npc, member),
            _ => true
        };
    }

    /// <summary>
    ///   GreetCharacter, host-only, for the member whose turn this is — gossip order decides
    ///   whose.
    /// </summary>
    public void Greetings(
        int member,
        IReadOnlyList<int> activeNpcs,
        IReadOnlyList<int> playerAop,
        bool authority)
    {
        // Only the authority greets; on any other machine nothing happens.
        if (!authority)
        {
            return;
        }

        int player = _seams.PlayerIndex(member);
        // A member with no player (-1), or one that is not that player's current entry, is never
        // greeted this frame.
        if (player == -1 || playerAop[player] != member)
        {
            return;
        }

        foreach (int npc in activeNpcs)
        {
            Creature creature = _creatures[npc];
            // A creature with no Npc record also skips, because null compared with -1 is unequal.
            // Action 13, death states other than 0 or 2, a greeting already given and a busy or
            // waiting creature skip too. The visibility test comes last, so it runs only for
            // creatures otherwise ready to greet.
            if (creature.Action == 13
                || creature.DeathState is not (0 or 2)
                || creature.Npc?.TalkingTo != -1
                || creature.NpcGreeted[member] != 0
                || creature.NpcBusyFor[member] != 0
                || creature.NpcWait[member] > 0
                || !X87.Above(creature.NpcGreetRange, Distance(npc, member))
                || !Sees(npc, member))
            {
                continue;
            }

            _seams.Greet(npc, member);
        }
    }

    /// <summary>
    ///   GoodbyeCharacter: for each party member and each creature, the parting is said once the
    ///   member has been greeted and the creature is at leisure, beyond the creature's goodbye
    ///   range; an open reply from that creature is cut first.
    /// </summary>
    public void Farewells(
        IReadOnlyList<int> party,
        IReadOnlyList<int> activeNpcs,
        IReadOnlyList<short> replyOpen,
        IReadOnlyList<short> replyFrom)
    {
        foreach (int member in party)
        {
            foreach (int npc in activeNpcs)
            {
                Creature creature = _creatures[npc];
                // A creature with no Npc record is skipped here as well. The goodbye is said only
                // when the distance is strictly beyond the bye range; at exactly the range nothing
                // happens.
                if (creature.Npc?.TalkingTo != -1
                    || creature.NpcGreeted[member] == 0
                    || creature.NpcBusyFor[member] != 0
                    || X87.AboveOrEqual(creature.NpcByeRange, Distance(npc, member)))
                {
                    continue;
                }

                // An open reply is cut only when it came from this creature, and always before the
                // goodbye is said.
                if (replyOpen[member] != 0 && replyFrom[member] == npc)
                {
                    _seams.AbortReply(member);
                }

                _seams.SayGoodbye(npc, member);
            }
        }
    }

    /// <summary>
    ///   The Euclidean distance between a creature's collision base and another's.
    /// </summary>
    private float Distance(int npc, int member)
    {
        Vec3 delta = VectorMath.Delta(_world.CreatureObjects[npc].CollisionBase, _world.CreatureObjects[member].CollisionBase);
        // The full 3D distance: a delta of (3, 0, 4) gives 5.
        return (float)X87.Sqrt(VectorMath.Dot(delta, delta));
    }
}
