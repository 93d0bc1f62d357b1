namespace QUAVIRA.Core.Collision;

/// <summary>The flags TestMove leaves on second_move (bit positions are mystery_move.h's, not semantic —
/// callers ask <c>(flags &amp; Flags.Wall) != 0</c>, never index).</summary>
[System.Flags]
public enum MoveFlags
{
   /// <summary>
   /// Bit positions follow mystery_move.h. Bit 2 (value 4) is unassigned, so keep the gap rather
   /// than renumbering.
   /// </summary>
   None = 0,
   Wall = 1 << 0,              // 1  touched a vertical (wall) plane
   Floor = 1 << 1,             // 2  landed on the floor
   StartedInSolid = 1 << 3,    // 8  the first endpoint was inside solid/water
   SlideHeldDown = 1 << 4,     // 16
   Hit = 1 << 5,               // 32
   /// <summary>
   /// Steep is 64 and HitMovingModel 128. Callers test with &amp;, so only the values matter, not
   /// their order.
   /// </summary>
   Steep = 1 << 6,
   HitMovingModel = 1 << 7
}
