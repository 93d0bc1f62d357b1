namespace QUAVIRA.Core.Fight;

/// <summary>
/// The world and the other fight roles the spell-effect verbs reach through.
/// </summary>
public interface ISpellEffectSeams : ISpellWorldSeams
{
    /// <summary>Spell damage to a target.</summary>
    void SpellDamage(int target, int amount, int caster, int at, int reach, int fullReach, int sound, int resistance);

    /// <summary>Radial damage.</summary>
    void RadialDamage(int caster, int target, int at, float radius, float fullRadius, Dice dice, int undeadOnly, int resistance, int effect);

    /// <summary>Radial affliction.</summary>
    void RadialAffliction(int caster, int target, int at, float radius, float fullRadius, int affliction, Dice seconds, int resistance, int flags);

    /// <summary>Affliction at a spell range.</summary>
    void SpellAffliction(int target, int affliction, int ms, int caster, int at, int reach, int fullReach, int resistance);

    /// <summary>Radial party effect.</summary>
    void RadialParty(int caster, int at, float radius, int kind);

    /// <summary>Radial death.</summary>
    void RadialDeath(int caster, int target, int at, float radius);

    /// <summary>Add an enchantment.</summary>
    void AddEnchant(int mon, int enchant, int power, int ms);

    /// <summary>Strip every enchantment from a creature.</summary>
    void RemoveAllEnchantments(int mon);

    /// <summary>Cure an affliction.</summary>
    void Cure(int mon, int affliction);

    /// <summary>Summon; the report is <c>null</c> when there is nothing to report.</summary>
    SpellReport? Summon(int caster, int kind, int count, int how);

    /// <summary>Charm.</summary>
    SpellReport? Charm(int target, int caster, int ms);

    /// <summary>Resurrection.</summary>
    SpellReport? Resurrect(int target, int caster, int how);

    /// <summary>Unbind.</summary>
    void Unbind(int target);

    /// <summary>Petrify.</summary>
    SpellReport? Petrify(int target, int caster);

    /// <summary>Twisted master.</summary>
    SpellReport? TwistedMaster(int target, int caster);

    /// <summary>Un-petrify.</summary>
    SpellReport? Unstone(int target, int caster);

    /// <summary>Banish.</summary>
    void Banish(int target);

    /// <summary>Teleport to the portal.</summary>
    void TeleportToPortal(int target);

    /// <summary>Poison.</summary>
    void Poison(int target, int caster, int strength, int resistance);

    /// <summary>Mana food.</summary>
    void ManaFood(int mon, int percent);

    /// <summary>Affliction at a creature.</summary>
    void Afflict(int mon, int by, int affliction, int ms);

    /// <summary>A member's polymorph.</summary>
    void Polymorph(int member, int on);

    /// <summary>Join with the spirit.</summary>
    void JoinWithSpirit(int mon);

    /// <summary>Reveal the creatures within a range.</summary>
    void RevealCreatures(int at, float range);
}
