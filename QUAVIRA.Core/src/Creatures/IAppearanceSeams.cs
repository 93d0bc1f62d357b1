using QUAVIRA.Core.Physics;

namespace QUAVIRA.Core.Creatures;

/// <summary>The costume seams (misc.cpp ChangeMemberPortrait/ResetPortrait): the base costume's look tables
/// (below) and the flag-by-flag work in the middle is TEMPLATE.H's one natural fold
/// (<see cref="M:WW.Core.Model.CostumeAppearance.Apply"/> reading the records), so the graph-object/skin
/// handles (hear_ptr/hanging_items) stay with the application inside this run rather than crossing here.</summary>
public interface IAppearanceSeams
{
   /// <summary>
   /// Keyed by creature rather than body. The mesh follows the template, so swapping the active
   /// model does not change it.
   /// </summary>
   short TemplateShadow(int mon);      // the shadow/shade model at SPC_SHADOW — the blob's mesh comes from
                                       // here, not the active model (the merchant/thief run without one):
                                       // FULL/PART shift it by the portrait slot, NEITHER is the Neuter shade

   short TemplateModel(int mon);          // objectTemplateArrays[mon.templateNumber].rotations[0] — the
                                          // base head the NEITHER_HEAD angle overrides with (the "plain
                                          // bear") before the fold recrowns it: the horse and the merchant
                                          // read both their model and their head here (TEMPLATE.H)
   void SetShadowTexture(int texture);    // the blob reads the wear's texture — hand or foot (ChangeMemberPortrait)

   // The polygon tables, read through the content *handles* and walked by handle on the working
   // body — which body the old comparison and the old walking both named: latched on the body's
   // slot, any body standing there would have passed the check and then had its own group hidden
   // (silently changing the group numbering under the grammar) instead of refusing.
   // NumberOfPolygonGroups is the comparison (anims.cpp); Hide is the body suite's HidePolygonGroup.
   int PolygonGroups(WorldObject body);
   /// <summary>
   /// Takes the body itself, as PolygonGroups does, so the count and the hide act on the same body
   /// even if another creature stands in that slot.
   /// </summary>
   void HidePolygons(WorldObject body, int group, bool flag);
}
