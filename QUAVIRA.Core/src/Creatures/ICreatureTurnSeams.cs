namespace QUAVIRA.Core.Creatures;

/// <summary>The turn's per-frame seams (UpdateMonster) in the same two versions the native pipeline has
/// (BACKTASK.CPP): the production pipeline the server toggle reads — <see cref="Animate"/> here,
/// <see cref="TimedDamage"/> and the trait half of <see cref="RefreshAir"/> just below — and the
/// single-player pipeline's leftover membership, mind and health timers. WalkingInfo and the facing both
/// carry in/out values; the old out-parameters are these multi-value records now.</summary>
public interface ICreatureTurnSeams : ICreatureWorldSeams
{
   /// <summary>
   /// index is the enchant's place in the creature's list; the removal is then reported over the
   /// network.
   /// </summary>
   void RemoveEnchant(int mon, int index);   // NetAffliction after the removal — the creature's enchant callback on deaths
   void Animate(int mon, int ticks);                                        // AnimateNonMember's raw clock
   /// <summary>
   /// frame is passed with in, so it is read by reference and cannot be changed. The rates differ:
   /// 10 clock ticks cost a monster one life point and a member one in 15.
   /// </summary>
   void TimedDamage(int mon, in TurnFrame frame);   // StatusAndDamageUpkeepForCreature: 10 clock ticks = 1 lifepoint of monster, one in 15 of member
   void RefreshAir(int mon);                 // UpdateAirAvailableToCreature: the trait half
   void UseAir(int mon, int amount);         // SpendAirProcess
   /// <summary>
   /// A drowning death is finished inside, through MonsterDies, and nothing is returned to the
   /// caller.
   /// </summary>
   void Drown(int mon);                       // Drowning setback + MonsterDies(3); kills return through MonsterDies' own ladder
   QUAVIRA.Core.Items.IItemSpellIndex ItemSpells { get; }
   int TestForSummoning(int mon, int spell);           // TestForSummoning — the element test and dark spaces
   /// <summary>
   /// Returns the spell chosen. CanSee decides which targets count.
   /// </summary>
   int ChooseSpell(int mon);                      // ChooseSpellToUseNonPlayer with CanSee as the predicate
   /// <summary>
   /// There is no forced second attempt: an equip that fails stays failed for this turn.
   /// </summary>
   void EquipWeapon(int mon, int target);             // SetNonPlayerWeapon(i, 0, NULL, monTarget)+SendEquippedWeaponUpdate — no forced second attempt
   void Fight(int mon, int target);                   // NonPlayerAttackAction with the equipped cycle
   void CastSpell(int mon, int target);                     // NonPlayerCastSpellAction — quick/wind-up with the raise
   void Steal(int mon, int target);                   // NonPlayerStealAction
}
