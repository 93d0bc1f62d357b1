using QUAVIRA.Core.Physics;

namespace QUAVIRA.Core.Encounters;

/// <summary>The purge's per-creature work — the roster's own modules: the turn's ClearMonster, DeleteMonster's
/// pre-dispatch halves (children/effects/queue to MonsterItemServices/MagicServices/CombatServices) and the
/// member's party-row name/talk clear. Exists so <see cref="IEncounterSeams"/> stays the module interface its
/// folded classification assumes.</summary>
public interface ICreaturePurgeSeams
{
   void Clear(int mon);                          // ClearMonster — the turn's member clear
   void DropRequired(int mon);                   // PlaceinState's required-child branch (ChildIsPresent critical 0): FreeFromWorldObjectList(obj), clear the 5551+rotate branch
   /// <summary>
   /// Leaves the creature hidden and frozen with destroy-after-animation set, so it goes once its
   /// animation ends.
   /// </summary>
   void Vanish(int mon);                         // updateMonsters VANISH_MONSTER case: controlling=-1, hidden, status=FROZEN, destroyAfterAnimation=1 (skeleton 00062679)
}
