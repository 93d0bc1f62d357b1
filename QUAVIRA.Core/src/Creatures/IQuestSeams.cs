namespace QUAVIRA.Core.Creatures;

/// <summary>The engine's pre-cutscene search: the resurrect of the one object or monster the opener is
/// set to wait for, and the party's held-item sweep (the member slots are the consumer's).</summary>
public interface IQuestSeams
{
   /// <summary>
   /// Searches the world lists only; the party's held items are the consumer's own sweep.
   /// </summary>
   bool ItemExists(int kind);                // FindInWorldItemList over the kind's roster rows
   bool MonsterExists(int kind);             // FindInWorldMonsterList over the live roster
}
