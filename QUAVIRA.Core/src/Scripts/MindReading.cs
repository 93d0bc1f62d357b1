using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.Physics;

namespace QUAVIRA.Core.Scripts;

/// <summary>
/// The Spell Read Mind script, and nothing else: the spell reads one
/// line off the target's mind and says it — the target is read, never
/// told.
///
///   Each success is one line of the target's script keywords drawn at
///   random.  The seam is <see cref="IMindReadSeams"/>.
/// </summary>
public sealed class MindReading(CreatureTable table, GameRandom random, IMindReadSeams seams)
{
    private readonly CreatureTable _table = table;
    private readonly GameRandom _random = random;  // the spell's own generator

    private readonly IMindReadSeams _seams = seams;  // Thought, NoThought

    /// spell_read_mind's handler: read the target's mind and say one line.
    public void Read(int caster, int target)
    {
        Creature creature = _table[target];
        // A creature not in use counts as having no mind.
        NpcMind? mind = creature.InUse == 0 ? null : creature.Mind;
        // With no mind, neither Thought nor NoThought is called, so the spell says nothing.
        if (mind is null) return;

        ScriptStrings keywords = mind.Script.Keywords;
        // An empty keyword table gives NoThought instead of a line.
        if (keywords.Count > 0) _seams.Thought(caster, target, keywords[_random.Next(keywords.Count)]);
        else _seams.NoThought();
    }
}
