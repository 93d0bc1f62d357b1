namespace QUAVIRA.Core.Characters;

/// <summary>The stops a level-up makes, in the order it makes them.</summary>
public enum LevelUpPause
{
   /// <summary>
   /// Declaration order is the order of the stops, so reordering members reorders what a level-up
   /// shows.
   /// </summary>
   Level,
   HitPoints,
   Abilities,
   Skills,
   Spells
}
