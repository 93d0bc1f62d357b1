namespace QUAVIRA.Core.Collision;

/// <summary>The leaf predicates (readme "Why AABB.C is not public"): parameterised so one walker can be
/// driven as either SolidPoint (don't go solid) or AirPoint (don't leave open air), SolidAreaPoint or
/// IsOpenArea along the way.</summary>
public enum HullStop
{
   /// <summary>
   /// The value picks which leaf contents end the walk, so one walker serves all four predicates.
   /// </summary>
   Solid,                // SolidPoint / SolidAreaPoint
   AirOrSolid,           // AirPoint (open or solid) or IsOpenArea
   NotOpen               // not open air
}
