using QUAVIRA.Content.ExeTables;
using QUAVIRA.Content.Objects;
using QUAVIRA.Core;
using QUAVIRA.Core.Physics;
using ObjectKind = QUAVIRA.Content.Objects.ObjectKind;

namespace QUAVIRA.Content.Terrain;

/// <summary>
/// Builds the `InteriorMap` of the interior models a level places.
/// </summary>
public static class LevelInteriorsReader
{
   /// <summary>
   /// Slot numbers index a fixed table of this size, so a level places at most this many interiors.
   /// </summary>
   private const int MaxBsps = 16;

   public static InteriorMap ForOutdoorSpoke(ObjectList objects, TerrainMap map) =>
      new(map.Width, map.Height, Placements(objects));

   /// <summary>
   /// Reads the BSP placement records in file order; each names its slot in its parameter, its
   /// world position (divided by 1024), its rotation and three extra bytes. Slots must be unique
   /// and contiguous from zero, or the list is malformed.
   /// </summary>
   public static IReadOnlyList<PlacedInterior> Placements(ObjectList objects)
   {
      var slots = new PlacedInterior[MaxBsps];
      var placed = 0;
      foreach (var record in objects.Records.Where(r => r.Kind == ObjectKind.BspPlacement))
      {
         // Only the parameter's low byte counts, read signed, so 128 and above come out negative
         // and fail the range check.
         var bsp = (sbyte)record.Parameter;
         if (bsp < 0 || bsp >= MaxBsps || slots[bsp] != null)
            throw new ContentFormatException($"BSP placement record {record.Tag}: slot {bsp} out of range or used twice");
         var truncated = (sbyte)record.Extra33;
         var lockYaw = (sbyte)record.Extra34;
         var free = (sbyte)record.Extra35;
         slots[bsp] = PlacedInterior.Place(
            record.BspName,
            X87.Chop(record.Position.X) / 1024,
            X87.Chop(record.Position.Z) / 1024,
            X87.Chop(record.Rotation.X),
            X87.Chop(record.Rotation.Z),
            truncated, lockYaw, free,
            truncated,
            free,
            true);
         placed++;
      }
      // Each record fills a distinct slot, so an empty slot below the count means a skipped
      // number: slots 0, 1 and 3 give a count of 3 with slot 2 empty.
      for (var i = 0; i < placed; i++)
         if (slots[i] == null) throw new ContentFormatException($"BSP placement slot {i} missing of {placed}");
      // After the check the first placed slots are all filled, and the result is in slot order,
      // not file order.
      return slots.Take(placed).Select(placement => placement).ToArray();
   }

   /// <summary>
   /// The dungeon window is whatever placements were built for the <paramref name="loaded"/>
   /// levels; missing placements become `PlacedInterior.Null()`.
   /// </summary>
   public static InteriorMap ForDungeon(IEnumerable<DungeonPlacement> loaded) =>
      new(0, 0, loaded.Select(p => p == null ? PlacedInterior.Null() : p.ToPlacedInterior()).ToArray());
}
