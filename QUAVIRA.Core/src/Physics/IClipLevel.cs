/*
 * Declares the level queries clipping uses: whether interiors and terrain exist, and
 * position-to-area lookups. It also declares two movement passes, a nullable one over turning
 * objects and a special move within an area.
 */
using QUAVIRA.Core.Collision;

namespace QUAVIRA.Core.Physics;

public interface IClipLevel
{
    bool HasInteriors { get; }
    bool HasTerrain { get; }
    TerrainTiles Terrain { get; }

    int AreaAt(Vec3 position);
    int AreaBoundsAt(Vec3 position);
    BspArea Area(int index);
    /// <summary>
    /// PassTurningObjects returns a nullable TurningPass, so its caller must allow for null.
    /// </summary>
    TurningPass? PassTurningObjects(WorldClip clip, Vec3 from, Vec3 start, Vec3 to, float stepUp, bool slides, byte flags, SlideRules rules);
    SpecialMoveResult MoveSpecial(int area, Vec3 from, Vec3 to, int hullNumber, SlideRules rules);
}
