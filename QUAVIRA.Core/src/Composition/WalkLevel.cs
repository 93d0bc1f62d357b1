using QUAVIRA.Core.Collision;
using QUAVIRA.Core.Frame;
using QUAVIRA.Core.Physics;

namespace QUAVIRA.Core.Composition;

/// <summary>
/// The level's movement representation (<see cref="IClipLevel"/>, <see cref="ITurningLevel"/>).
/// </summary>
public sealed class WalkLevel : IClipLevel, IFrameLevel, ITurningLevel, ILevelAreas
{
    /// <summary>
    /// The level data supplies the areas, interiors, terrain and water. The turning objects answer
    /// the crossing tests.
    /// </summary>
    readonly WalkLevelData _level;
    readonly TurningObjects _turning;

    /// <summary>Project a walk level.</summary>
    public WalkLevel(WalkLevelData data, TurningObjects turning)
    {
        _level = data;
        _turning = turning;
    }

    /// <inheritdoc />
    public bool HasInteriors => true;

    /// <inheritdoc />
    public bool HasTerrain => true;

    /// <inheritdoc />
    public TerrainTiles? Terrain => _level.Tiles;

    /// <inheritdoc />
    public int AreaAt(Vec3 position) => _level.Interiors.AreaAt(position);

    /// <inheritdoc />
    public int AreaBoundsAt(Vec3 position) => _level.Interiors.TerrainInteriorAt(position);

    /// <inheritdoc />
    public bool TurningObjectsAllow(Vec3 at) => _turning.Allows(at);

    /// <summary>Wolf's <c>Travel_Pass_Turning_Tests</c> (global.cpp) — the turning objects' crossings.</summary>
    public TurningPass? PassTurningObjects(WorldClip clip, Vec3 from, Vec3 start, Vec3 to, float stepUp, bool slides, byte flags, SlideRules rules) =>
        _turning.Pass(clip, from, start, to, stepUp, slides, flags, rules);

    /// <summary>The area's own mover.</summary>
    public SpecialMoveResult MoveSpecial(int area, Vec3 from, Vec3 to, int hullNumber, SlideRules rules) =>
        Area(area).Mover.MoveSpecial(from, to, hullNumber, rules);

    /// <summary>Wolf's <c>BSP_Point_Interior_Only(*, which_leaf, FALSE, FALSE)</c>.</summary>
    public int InteriorOnly(Vec3 position) => _level.Interiors.InteriorAt(position);

    /// <summary>A leaf's contents at a point.</summary>
    public int LeafContents(int area, Vec3 point) => Area(area).ContentsAt(point);

    /// <summary>Every interior is loaded up front.</summary>
    public bool AreaStreamed(int area) => true;

    /// <summary>Wolf's <c>Is_Underwater</c> over the level's water.</summary>
    public bool IsUnderTerrainWater(Vec3 point, int wavePhase) =>
        _level.Water.IsUnderwater(point, wavePhase, out _);

    /// <summary>One tile's water reading.</summary>
    public byte TileWater(int x, int z) => _level.Water.Water[z * _level.Water.Width + x];

    /// <summary>
    /// There is no range check here, so MoveSpecial and LeafContents need a valid area index.
    /// </summary>
    public BspArea Area(int index) => _level.Areas[index];
}
