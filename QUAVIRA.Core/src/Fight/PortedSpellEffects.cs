/*
 * Carries out non-missile spell effects by turning seam calls into calls on the spell effects, the
 * enchantments and the spell lines. Only a few world queries and notices go to the inner seam.
 * Each area or ranged call takes an at argument that Place turns into a position. AtPlace selects
 * the Landing property, and any other value indexes the creature objects and uses that creature's
 * collision base. Landing keeps its last value between calls, so it has to be set before a deed
 * that uses AtPlace runs.
 */
using QUAVIRA.Core.Physics;
using QUAVIRA.Core.World;

namespace QUAVIRA.Core.Fight;

/// <summary>What the non-missile spell deeds need now that the rules are
/// ported: the at-place forms of the targeted deeds.</summary>
public sealed class PortedSpellEffects : ISpellEffectSeams, ISpellWorldSeams
{
    private readonly ISpellWorldSeams _inner;
    private readonly ObjectWorld _world;
    private readonly SpellEffects _effects;
    private readonly Enchantments _enchantments;
    private readonly SpellLines _lines;

    /// <summary>Where a spell effect fell, used when the deed names
    /// <see cref="AtPlace"/> instead of a creature.</summary>
    public Vec3 Landing { get; set; }

    /// <summary>
    /// Compared only in Place; every other at value is used directly as a creature index.
    /// </summary>
    public const int AtPlace = -2;

    public PortedSpellEffects(ISpellWorldSeams inner, ObjectWorld world, SpellEffects effects,
        Enchantments enchantments, SpellLines lines)
    {
        _inner = inner;
        _world = world;
        _effects = effects;
        _enchantments = enchantments;
        _lines = lines;
    }

    /// <summary>
    /// Example: at = -2 gives Landing, and at = 5 gives CreatureObjects[5].CollisionBase.
    /// </summary>
    private Vec3 Place(int at) => at == AtPlace
        ? Landing : _world.CreatureObjects[at].CollisionBase;

    /// <summary>
    /// The arguments keep their order, and at is replaced by the resolved point before Strike is
    /// called.
    /// </summary>
    public void SpellDamage(int target, int amount, int caster, int at, int reach,
        int fullReach, int sound, int resistance)
        => _effects.Strike(target, amount, caster, Place(at), reach, fullReach, sound, resistance);

    /// <summary>
    /// The dice and the undeadOnly int go to Burst untouched, with the resolved point in place of
    /// at.
    /// </summary>
    public void RadialDamage(int caster, int target, int at, float radius, float fullRadius,
        Dice dice, int undeadOnly, int resistance, int effect)
        => _effects.Burst(caster, target, Place(at), radius, fullRadius, dice, undeadOnly,
            resistance, effect);

    /// <summary>
    /// The seconds dice and flags go to AreaAffliction unchanged, with the resolved point in place
    /// of at.
    /// </summary>
    public void RadialAffliction(int caster, int target, int at, float radius, float fullRadius,
        int affliction, Dice seconds, int resistance, int flags)
        => _effects.AreaAffliction(caster, target, Place(at), radius, fullRadius, affliction,
            seconds, resistance, flags);

    /// <summary>
    /// The affliction length is in milliseconds here, unlike the dice seconds in RadialAffliction.
    /// </summary>
    public void SpellAffliction(int target, int affliction, int ms, int caster, int at,
        int reach, int fullReach, int resistance)
        => _effects.Affliction(target, affliction, ms, caster, Place(at), reach, fullReach, resistance);

    /// <summary>
    /// Needs no target, only the caster, the resolved point, the radius and the kind.
    /// </summary>
    public void RadialParty(int caster, int at, float radius, int kind)
        => _effects.PartyEffect(caster, Place(at), radius, kind);

    public void RadialDeath(int caster, int target, int at, float radius)
        => _effects.AreaDeath(caster, target, Place(at), radius);

    /// <summary>
    /// The enchantment table gets creature, enchantment, power and duration in that order.
    /// </summary>
    public void AddEnchant(int mon, int enchant, int power, int ms)
        => _enchantments.Add(mon, enchant, power, ms);

    public void RemoveAllEnchantments(int mon) => _enchantments.RemoveAll(mon);

    public void Cure(int mon, int affliction) => _effects.Cure(mon, affliction);

    /// <summary>
    /// The nullable report from the spell lines is returned unchanged.
    /// </summary>
    public SpellReport? Summon(int caster, int kind, int count, int how)
        => _lines.Summon(caster, kind, count, how);

    public SpellReport? Charm(int target, int caster, int ms) => _lines.Charm(target, caster, ms);
    public SpellReport? Resurrect(int target, int caster, int how) => _lines.Resurrect(target, how);
    public SpellReport? Petrify(int target, int caster) => _lines.Petrify(target, caster);
    public void Unbind(int target) => _lines.Unbind(target);
    public SpellReport? TwistedMaster(int target, int caster) => _lines.TwistedMaster(target, caster);
    public SpellReport? Unstone(int target, int caster) => _lines.Unstone(target, caster);
    public void Banish(int target) => _lines.Banish(target);
    public void TeleportToPortal(int target) => _lines.TeleportToPortal(target);
    public void Poison(int target, int caster, int strength, int resistance) => _effects.Poison(target, caster, strength, resistance);
    /// <summary>
    /// Prying a box is the only skill deed here that goes to the inner seam.
    /// </summary>
    public void PryTheBox(int caster, int target, int skill, int how)
        => _inner.PryTheBox(caster, target, skill, how);

    public void ManaFood(int mon, int percent) => _effects.ManaFood(mon, percent);
    public void Afflict(int mon, int by, int affliction, int ms) => _effects.Afflict(mon, by, affliction, ms);
    public void Polymorph(int member, int on) => _lines.Polymorph(member, on);
    public void JoinWithSpirit(int mon) => _lines.JoinWithSpirit(mon);
    public void ReadMind(int caster, int target) => _inner.ReadMind(caster, target);
    public bool CreatureExists(int kind) => _inner.CreatureExists(kind);
    /// <summary>
    /// Reveal gets the resolved point and the range, with no caster or target.
    /// </summary>
    public void RevealCreatures(int at, float range) => _effects.Reveal(Place(at), range);

    public void StartEffect(int caster, int target, int effect)
        => _inner.StartEffect(caster, target, effect);

    public void PolymorphTold(int mon, int kind, int effect)
        => _inner.PolymorphTold(mon, kind, effect);

    public void SpiritJoinTold(int mon) => _inner.SpiritJoinTold(mon);

    public void LightTold(int member) => _inner.LightTold(member);
    public void SpiritEyeTold(int member) => _inner.SpiritEyeTold(member);
    public void GoldTold(int member, int amount) => _inner.GoldTold(member, amount);
    public void StateTold(int mon) => _inner.StateTold(mon);

    /// <summary>
    /// The combat log is the inner seam's own.
    /// </summary>
    public ICombatLog Log => _inner.Log;
}
