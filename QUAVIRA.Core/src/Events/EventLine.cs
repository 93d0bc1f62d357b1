namespace QUAVIRA.Core.Events;

/// <summary>The lines the level events tell the members: blessings, damage, pools and fire.</summary>
public enum EventLine
{
   /// <summary>
   /// Picks the line; the value passed beside it says how much.
   /// </summary>
   BlessingHitPoints,
   BlessingAbility,
   BlessingTrait,
   Damage,
   CalleeLine,
   PoisonLine,
   PoolRestores,
   PoolPoisons,
   FireBurns,
   FireHeals,
   LavaBurns,
   FireProtected
}
