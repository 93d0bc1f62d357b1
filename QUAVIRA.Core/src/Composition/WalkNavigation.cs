using QUAVIRA.Core.Physics;
using QUAVIRA.Core.Walking;

namespace QUAVIRA.Core.Composition;

/// <summary>
/// The walking navigation tables: the pure build of the outdoor and interior point tables.
/// </summary>
public static class WalkNavigation
{
   // Each outdoor point is raised by 1024 before its water is sampled.
   private const NavFlags Inherited = NavFlags.None;
   private const float TerrainRaise = 1024f;
   /// <summary>
   /// Interior contents codes: -3 sets AltKind only, -5 sets AltKind and Water, and any other code
   /// sets neither.
   /// </summary>
   private const int InWaterContents = -3;
   private const int InSecondLiquidContents = -5;

   /// <summary>
   /// The pure building: the outdoor points, each raised and flagged, and every area's points, each flagged by the
   /// contents of its own area. Index 0 is a placeholder in every table.
   /// </summary>
   public static NavTables Build(StartingNav nav, WalkLevelData level, WorldMover mover)
   {
      NavTables built = new NavTables { Links = nav.Links };
      NavNode[] terrain = new NavNode[nav.Terrain.Count];
      // Slot 0 is a blank node and never copies nav.Terrain[0]. The loop below starts at 1 so the
      // blank is never raised or flagged.
      for (int i = 0; i < terrain.Length; i++)
         terrain[i] = i == 0 ? new NavNode() : Node(nav.Terrain[i]);
      for (int i = 1; i < terrain.Length; i++)
         AdjustTerrainPoint(terrain[i], level, mover);
      built.Terrain = new NavTable(terrain);
      foreach ((int bsp, StartingInteriorNav interior) in nav.Interiors)
      {
         NavNode[] area = new NavNode[interior.Points.Count];
         // Every interior needs at least one point, since slot 0 is written unconditionally.
         // level.Areas must hold every bsp key listed here.
         area[0] = new NavNode();
         for (int i = 1; i < area.Length; i++)
         {
            area[i] = Node(interior.Points[i]);
            MarkInterior(area[i], level.Areas[bsp]);
         }
         built.Areas[bsp] = new NavTable(area);
      }
      return built;
   }

   private static NavNode Node(in StartingNavPoint p)
   {
      NavNode n = new NavNode { Position = p.Position, Radius = p.Radius, Flags = p.Flags | Inherited };
      for (int k = 0; k < 6; k++)
         n.Links[k] = p.Links[k];
      return n;
   }

   private static void AdjustTerrainPoint(NavNode n, WalkLevelData level, WorldMover mover)
   {
      // Water is sampled at the raised position, so the raise must come first.
      n.Position = mover.AdjustBase(n.Position, TerrainRaise);
      MarkNoRoute(n);
      int contents = TerrainWaterAt(n.Position, level);
      if ((contents & 1) != 0)
         n.Flags |= NavFlags.AltKind;
      if ((contents & 2) != 0)
         n.Flags |= NavFlags.Water;
   }

   private static void MarkInterior(NavNode n, BspArea area)
   {
      MarkNoRoute(n);
      int contents = area.ContentsAt(n.Position);
      int direction = contents == InWaterContents ? 1
                    : contents == InSecondLiquidContents ? 3
                    : 0;
      if ((direction & 1) != 0)
         n.Flags |= NavFlags.AltKind;
      if ((direction & 2) != 0)
         n.Flags |= NavFlags.Water;
   }

   private static void MarkNoRoute(NavNode n)
   {
      if ((n.Flags & NavFlags.NoWander) != 0)
         n.Flags |= NavFlags.NoRoute;
   }

   private static int TerrainWaterAt(Vec3 position, WalkLevelData level)
   {
      TerrainWater water = level.Water;
      // Cells are 1024 units wide: a chopped X of 3000 falls in column 2.
      int cx = X87.Chop(position.X) >> 10;
      int cz = X87.Chop(position.Z) >> 10;
      // Points off the grid, including negative coordinates, report 2 and so get Water alone.
      if (cx < 0 || cz < 0 || cx >= water.Width || cz >= water.Height)
         return 2;
      return water.Water[cz * water.Width + cx] != 0 ? 1 : 0;
   }
}
