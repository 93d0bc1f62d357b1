using QUAVIRA.Core.Physics;

namespace QUAVIRA.Core.Encounters;

/// <summary>The app's marker for the attach input ItemCreation implies (obj.interiorStruct != NULL, OBJECT.C
/// ObjectIsInInterior) — which interior the member stood in.</summary>
public interface IObjectSpaceSeams
{
   ILevelAreas Areas { get; }
   (int X, int Z) TerrainTiles { get; }         // areaInfo.numberOfXTiles/numberOfZTiles with ConvertUnits applied
   (byte, byte) Tile(int x, int z);              // terrainAreaInfoArray[x+numberOfXTiles*z] — unclamped, the -1 wrap included (the caller clamps)
   int Interior(int area);                        // the area's interior link (EMPTY = none) — OBJECT.C ObjectIsInInterior reads obj.interiorStruct
   /// <summary>
   /// False covers both out of space and solid, so it cannot say which one.
   /// </summary>
   bool OpenInInterior(int interior, Vec3 at);    // PointInInteriorOpenAreaPositionCheck(at, 0, space) — the BSP walk's OUT_OF_SPACE_OR_SOLID
   bool TurningObjectsAllow(Vec3 at);             // PointInValidTurningObjectsArea with the old value's explicit value TRUE (polygonclip.cpp; the prims's CanMove)
   /// <summary>
   /// The distance from the centre point down to the owning area's terrain floor.
   /// </summary>
   float DrawnHeight(QUAVIRA.Core.Physics.WorldObject o);   // DistanceToTerrain(o->centerPoint.x, o->centerPoint.z, 0) — the owning area's terrain floor below the centre (SPORE.CPP); the Abyss's one home (CAVERN.C); GetUnderwaterHeight stays byte-neutral until a caller crosses SEABED
}
