namespace QUAVIRA.Core.Composition;

using QUAVIRA.Core.Physics;

/// <summary>The clip walk behind the aim pick, the loudness and the items' level lines: a ray marched at ten
/// units against the terrain and the scenery, TestMove's normal cleaned up — the slide, floor/wall and water
/// flags, the object models who then speak for themselves, and where the ray has got to when it stops
/// (from =illegal start, to = one step before the hit: a projectile is that long, and the cube
/// overlapping the area as well). The return is level_line's PlayerOutside: 2 if the visibility status is 0,
/// else the area flags' OUTSIDE bit, else the package's own weatherSensitive flag. Native:
/// IsMemberInOrNearWater + SunIsWithinLevelLine, which agree at everything the original ever asked.</summary>
public delegate int LevelLine(Vec3 from, ref Vec3 to);   // the clip walk: the aim's Pick, the loudness, and the items' level lines
