using QUAVIRA.Core.Physics;

namespace QUAVIRA.Core.Creatures;

/// <summary>The members-mode host queries the evaluator touches outside the member and creature slots:
/// the level accessors the locator reads (the locator seam itself lives in <c>WW.Core.Physics.ILevelAreas</c>)
/// and the underwater-presentation pair the greeting lines test.</summary>
public interface IWaterQueries
{
   /// <summary>
   /// Returns the area index that LeafContents takes.
   /// </summary>
   int AreaAt(Vec3 position);                    // which_area_is_this_in
   /// <summary>
   /// The contents of the BSP leaf holding point in that area.
   /// </summary>
   int LeafContents(int area, Vec3 point);       // GetBackGroundLeafInfo(...)->contents

   /// <summary>UnderPresentationWater (CAVERN.C): the deepest sloped-camera shaft under this point whose
   /// base covers it and that the point sits under (lvl->numberOfUnderWaterEffectAreas==0 — the terrain
   /// variant — reads false); taller shafts never overwrite the result.</summary>
   double BspWaterY(Vec3 point);                 // lvl->UnderPresentationWater

   /// <summary>The CAVERN.C hook rides the member UpKeep story (Session 33; the GetWater return-value
   /// rider — its parenthesised distance goes unused, and the evaluator's junk-argument residual supplies
   /// 0). GetWaterHeight lands in the settle call's distance (out parameter).</summary>
   bool IsUnderTerrainWater(Vec3 point, out float surface);
}
