namespace QUAVIRA.Core.Events;

/// <summary>What drinking from a fountain does.</summary>
public enum FountainEffect
{
   Rest = 0,
   Heal = 1,
   Cure = 2,
   HealAndCure = 3,
   Poison = 4,
   /// <summary>
   /// 5 and 8 have no effect named here.
   /// </summary>
   Daze = 6,
   Sleep = 7,
   ManaUp = 9,
   ManaDown = 10
}
