using QUAVIRA.Core.Physics;

namespace QUAVIRA.Core.Creatures;

/// <summary>The graphics seams of ChangeMemberHeadAndTorso (misc.cpp): the allocator's body suite, the member
/// costume's hardcoded item placement, and the overlay cache the fold's clothing strips go through —
/// the rendered round trip the consumer builds from these (icon_utils.cpp already owns the cache).</summary>
public interface ICostumeSeams : IAppearanceSeams
{
   /// <summary>
   /// Shadow and texture reads go through this body's GraphData, so it must exist before them.
   /// </summary>
   WorldObject BodyOf(int mon);                      // objectsArrays[mon].obj (shadow/texture reads ride BodyOf.GraphData)
   void FreeAttachments(int mon);                    // GoodFreeObject(&obj->freeRotateObject): the doll's gear goes

   /// <summary>hang_item_on_creature (icon_utils.cpp) — wrist is place 0 and head place 2 (TORSO.H),
   /// both processed after the model and scale sections; everything else early. The destination links
   /// are the doll's own instances, but the hanging item keeps the original JustOneItem.item handle:
   /// its model, its DrawImages arguments and its -spc replacement all read the source class.</summary>
   void HangItem(int mon, int place, int item);
   /// <summary>
   /// Keyed by portrait slot, not creature; it resets the loaded textures of that slot.
   /// </summary>
   void ResetTextures(int slot);                     // ResetLoadedObjectTextures(memberPortrait, NULL)
   /// <summary>
   /// A nullable result. Null means no helm model was fitted.
   /// </summary>
   short? FitHelm(WorldObject body, int member, int helm);
   /// <summary>
   /// Takes the body rather than a creature index, so it works on whatever body is being dressed.
   /// </summary>
   void Eyes(WorldObject body, int frame);           // hear_graph_view's eyes — the eye image in graph's own units

   // ---- the portrait overlays (MemberImages, MEMBER.H norms 0.33..5.78: 18 slots, the square root of
   //      two apart, each overlay resampled to a 0.5-unit quad, north-up, drawn onto tiles of
   //      TEMPLATE.H's MemberPortraitTileSize; the cache key is the ORIGINAL item shape pointer) ------
   void AddOverlay(int slot, int overlay);           // AddArtToSlot(member, overlay, -88333.0, 0x6337d0)
   /// <summary>
   /// Call once after the last AddOverlay for the slot. The diffuse, export and texture reload run
   /// once for all the overlays added.
   /// </summary>
   void DoneOverlays(int slot);                      // DoneAddingArtToSlot — diffuse, export, ReloadTexture, full
}
