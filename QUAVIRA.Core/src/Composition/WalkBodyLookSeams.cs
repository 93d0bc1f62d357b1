using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.World;

namespace QUAVIRA.Core.Composition
{
    #region WalkBodyLookSeams
    /// <summary>
    /// The body-look seams over the live creature objects: eyes and hair through the
    /// monster appearance, a polygon group shown, and the helm's hair style recorded on
    /// the object as its helm data.
    /// </summary>
    public sealed class WalkBodyLookSeams : IBodyLookSeams
    {
        private readonly ObjectWorld world;

        private readonly MonsterAppearance appearance;

        private readonly System.Func<int, int, short?> helmHair;
        #region Construction
        public WalkBodyLookSeams(ObjectWorld world, MonsterAppearance appearance, System.Func<int, int, short?> helmHair)
        {
            this.world = world;
            this.appearance = appearance;
            this.helmHair = helmHair;
        }
        #endregion
        #region Operations
        public void Eyes(int mon, int frame)
        {
            // A creature with no live object is skipped without error.
            if(this.world.CreatureObjects.TryGetValue(mon, out var body))
                this.appearance.Eyes(body, frame);
        }

        public void Hair(int mon, int style)
        {
            if(this.world.CreatureObjects.TryGetValue(mon, out var body))
                this.appearance.Hair(body, style);
        }

        public void ShowGroup(int mon, int group)
        {
            // Does nothing for a creature without an object. A shown group is set to 1.
            this.world.CreatureObjects.GetValueOrDefault(mon)?.SetPolygonGroup(group, 1);
        }

        public short? HelmHair(int mon, int model, int helm)
        {
            // The style is looked up and returned even when the creature has no object.
            var style = helmHair(model, helm);
            if(this.world.CreatureObjects.TryGetValue(mon, out var body))
                body.HelmData = style is null ? null : (model, helm);
            return style;
        }
        #endregion
    }
    #endregion
}
