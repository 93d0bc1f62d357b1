namespace QUAVIRA.Core.Characters;

/// <summary>What <see cref="WwLevelUp"/> asks about a trait (MONSTER.C HasTrait/NonTrait: the counter is
/// non-zero and the cancel-counter is zero — a cancelled trait reads as absent).</summary>
public interface ITraitQueries
{
   bool HasTrait(int mon, int trait);

   /// <summary>
   /// Stricter than HasTrait: a held trait reads as unusable while its cancel-counter is non-zero.
   /// </summary>
   bool TraitUsable(int mon, int trait);   // HasTrait && NonTrait(Cancel...)Counter
}
