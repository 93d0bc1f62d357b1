namespace QUAVIRA.Core.Characters;

/// <summary>
/// The executable's character tables: per class the experience the levels need and the hit die
/// each level rolls, per race the resistances a member is born with, per role the ability
/// minimums, per spell school the ability that grows its mana, and per trait its training price.
/// </summary>
/// <param name="FirstLevel">Per class, the experience the second level needs.</param>
/// <param name="LevelStep">Per class, the experience each later level needs on top of the one before.</param>
/// <param name="TopLevel">Per class, the last level that leads to another; 0 for none.</param>
/// <param name="HitDie">Per class, the sides of the die a level's hit points are rolled on.</param>
/// <param name="HitBonus">Per class, the hit points each level adds to the roll.</param>
/// <param name="ClanResistances">Per race, the sixteen resistances a member starts with.</param>
/// <param name="RoleMinimums">Per role, the eight abilities' least scores.</param>
/// <param name="SchoolAbilities">Per spell school, the ability whose score a rising level adds to
/// the school's maximum mana.</param>
/// <param name="TraitPrices">Per trait, what training it costs.</param>
public sealed record CharacterTables(
    int[] FirstLevel, int[] LevelStep, int[] TopLevel, int[] HitDie, int[] HitBonus,
    short[][] ClanResistances, byte[][] RoleMinimums, short[] SchoolAbilities, int[] TraitPrices);
