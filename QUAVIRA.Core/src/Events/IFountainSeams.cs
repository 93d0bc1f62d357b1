namespace QUAVIRA.Core.Events;

/// <summary>What a fountain's drink reaches for: dice, traits, afflictions and poison, the disable
/// clock, the arrows and the member's line.</summary>
public interface IFountainSeams
{
   int Dice(int count, int sides, int bonus);
   QUAVIRA.Core.Characters.ITraitQueries Traits { get; }
   void SetAffliction(int mon, int kind, int value);
   /// <summary>
   /// The result reports whether the poison took.
   /// </summary>
   bool Poison(int mon, int by, int power, int time);
   void AddAffliction(int mon, int kind, int amount);
   /// <summary>
   /// Milliseconds: 2000 disables for two seconds.
   /// </summary>
   void Disable(int mon, int milliseconds);
   void TellMember(int member);
   void DropArrows(int mon);
   void Message(int member, int line);
}
