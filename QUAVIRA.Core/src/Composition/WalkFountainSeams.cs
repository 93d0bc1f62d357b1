/*
 * Answers the fountain's calls by forwarding each one to the walk world's fight, deed, effect,
 * item and message parts or to the creature decisions. It keeps no state of its own. TellMember
 * does nothing, and Message does nothing when the walk has no message sender.
 */
using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Events;
using QUAVIRA.Core.Fight;
using QUAVIRA.Core.Creatures;

namespace QUAVIRA.Core.Composition;

/// <summary>The fountain facets read and write through the walk's own state.</summary>
public sealed class WalkFountainSeams : IFountainSeams
{
    private readonly WalkWorld _walk;
    private readonly CreatureDecisions _decisions;

    public WalkFountainSeams(WalkWorld walk, CreatureDecisions decisions)
    {
        _walk = walk;
        _decisions = decisions;
    }

    /// <summary>
    /// Puts the three numbers into a Dice and rolls it through the fight's damage rules.
    /// </summary>
    public int Dice(int count, int sides, int bonus) => _walk.Fight.Damage.Roll(new Dice(count, sides, bonus));
    public ITraitQueries Traits => _walk.Deeds.Sheet;
    public void SetAffliction(int mon, int kind, int value) => _decisions.SetAffliction(mon, kind, value);
    public bool Poison(int mon, int by, int power, int time) => _walk.Fight.Specials.Poison(mon, by, power, time);
    public void AddAffliction(int mon, int kind, int amount) => _walk.Effects.Accumulation.AddAffliction(mon, kind, amount);
    public void Disable(int mon, int milliseconds) => _walk.Deeds.Spells.Disable(mon, milliseconds);
    public void TellMember(int member) { }
    public void DropArrows(int mon) => _walk.Items.World.DropArrows(mon);
    public void Message(int member, int line) => _walk.Messages?.Spoke(member, line);
}
