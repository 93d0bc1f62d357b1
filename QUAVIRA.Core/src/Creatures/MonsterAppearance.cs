/*
 * Picks the model and shadow texture a creature is drawn with, and shows or hides its hair and eye
 * polygon groups. All model work goes through the seams interface; only FadeMode and HasTemplate
 * are read from the creature table.
 */
#nullable enable

using QUAVIRA.Core.Physics;

namespace QUAVIRA.Core.Creatures;

public sealed class MonsterAppearance
{
    private CreatureTable creatures;
    private IAppearanceSeams seams;

    private const int HairGroupsShown = 5;
    private const int FirstEyeGroup = 5;
    private const int EyeGroupsEnd = 9;
    private const byte ShipForm = 3;
    private const int ShipModel = 0x77;
    private const int NoShadow = -1;

    public MonsterAppearance(CreatureTable table, IAppearanceSeams seams)
    {
        creatures = table;
        this.seams = seams;
    }

    // A creature in ship form is drawn with the ship model rather than the template's own.
    public int ModelOf(int mon) =>
        creatures[mon].FadeMode == ShipForm
            ? ShipModel
            : seams.TemplateModel(mon);

    // A scripted monster with no template keeps shadow texture 0.
    public void SetShadow(int mon, WorldObject body)
    {
        int t = creatures[mon].HasTemplate ? seams.TemplateShadow(mon) : 0;
        // After the byte cast NoShadow is stored as 255, and in that case the texture setter is
        // not called.
        body.ShadowTexture = (byte)t;
        if (t != NoShadow)
            seams.SetShadowTexture(t);
    }

    /// <summary>
    /// Passes false for groups 1 up to min(groups, 5) - 1, then passes true for group show if it
    /// falls in that range. Group 0 is never touched, and show 0 hides nothing. With 7 groups and
    /// show 3, groups 1-4 are shown and then 3 is hidden.
    /// </summary>
    public void Hair(WorldObject body, int show)
    {
        int n = seams.PolygonGroups(body);
        int visible = n < HairGroupsShown ? n : HairGroupsShown;
        for (int i = 1; i < visible; i++)
            seams.HidePolygons(body, i, false);
        if (show >= 1 && visible > show)
            seams.HidePolygons(body, show, true);
    }

    // Counterpart of Hair over groups 5-8.
    public void Eyes(WorldObject body, int frame)
    {
        int n = seams.PolygonGroups(body);
        int visible = n < EyeGroupsEnd ? n : EyeGroupsEnd;
        for (int i = FirstEyeGroup; i < visible; i++)
            seams.HidePolygons(body, i, false);
        if (frame >= FirstEyeGroup && visible > frame)
            seams.HidePolygons(body, frame, true);
    }
}
