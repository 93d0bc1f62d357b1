using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.Physics;

namespace QUAVIRA.Core.Composition
{
    #region WalkAppearanceSeams
    /// <summary>
    /// The appearance change's effects wired to the built walk: the creature type's
    /// shadow texture and its model (the type's TypeId), the shadow texture set, and the
    /// object's polygon group table.
    /// </summary>
    public sealed class WalkAppearanceSeams : IAppearanceSeams
    {
        private readonly CreatureTable table;

        #region Construction
        public WalkAppearanceSeams(CreatureTable table)
        {
            this.table = table;
        }
        #endregion
        #region Template reads
        public short TemplateShadow(int mon)
        {
            return this.table[mon].Type.Shadow;
        }

        public short TemplateModel(int mon)
        {
            // The model is the creature type's TypeId.
            return this.table[mon].Type.TypeId;
        }
        #endregion
        #region Graphics
        /// <summary>
        /// Has an empty body, so a texture passed here changes nothing.
        /// </summary>
        public void SetShadowTexture(int texture)
        {
            // The matrix-relative texture switch — the graphics mode, nothing to decide.
        }

        public int PolygonGroups(WorldObject body)
        {
            return body.PolygonGroups.Length;
        }

        public void HidePolygons(WorldObject body, int group, bool flag)
        {
            // Sets the group's byte to 1 when flag is true and to 0 otherwise.
            body.SetPolygonGroup(group, flag ? (byte)1 : (byte)0);
        }
        #endregion
    }
    #endregion
}
