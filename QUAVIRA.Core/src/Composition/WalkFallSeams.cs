/*
 * Gives the fall sphere dice rolls, trait queries, party skill levels, damage and messages on a
 * walking level by passing calls to the level's Damage and character sheet. Told reads
 * Damage.MadeLine, which reflects the latest hurt, so it belongs right after Hurt.
 */
using QUAVIRA.Core.Fight;
using QUAVIRA.Core.Characters;
using QUAVIRA.Core.PartyMovement;

namespace QUAVIRA.Core.Composition;

/// <summary>The fall sphere's outside world on a walk: the level's damage roller, the skill level the sphere reads the party by, and <see cref="Damage"/> to hurt's messages.</summary>
public sealed class WalkFallSeams : IFallSeams
{
    private readonly Damage _damage;
    private readonly CharacterSheet _sheet;
    private readonly Func<int, PartyMember?> _members;
    private readonly int _spoke;
    private readonly WalkMessages? _messages;

    public WalkFallSeams(Damage damage, CharacterSheet sheet,
        Func<int, PartyMember?> members, int spoke, WalkMessages? messages = null)
    {
        _damage = damage;
        _sheet = sheet;
        _members = members;
        _spoke = spoke;
        _messages = messages;
    }
    public int SpokeNumber => _spoke;
    public int Dice(int count, int sides, int bonus) => _damage.Roll(new Dice(count, sides, bonus));
    public ITraitQueries Traits => _sheet;
    /// <summary>
    /// An empty slot returns null here, and the call on it then throws.
    /// </summary>
    public int SkillLevel(int member, int skill) => _members(member)!.SkillLevel((Skill)skill);
    /// <summary>
    /// Hurts with -1 as attacker, sound and kind, and returns true when the result is non-zero.
    /// </summary>
    public bool Hurt(int member, int amount) => _damage.Hurt(member, amount, -1, -1, -1) != 0;
    public void Told(int member, int amount)
    {
        if (_messages is null)
        {
            return;
        }
        // The member's damage line follows the fall line only when the last hurt made one.
        _messages.Send(_damage.MadeLine
            ? [_messages.Say.Fall(member, amount), _messages.Text.DamageLine(member)]
            : [_messages.Say.Fall(member, amount)]);
    }
}
