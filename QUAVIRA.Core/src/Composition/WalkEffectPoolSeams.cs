using QUAVIRA.Core.Camera;
using QUAVIRA.Core.Physics;
using QUAVIRA.Core.SpellAnimation;
using QUAVIRA.Core.World;

namespace QUAVIRA.Core.Composition;

/// <summary>The pool-side game seams both walk-level effect hosts share: the
/// engine's one CRT stream, the per-area level lines for hit clipping, the
/// surface lines for waterline clipping, and the water tile. The stream is
/// one object (<see cref="Crt"/>) shared by every user.</summary>
public sealed class WalkEffectPoolSeams : IEffectPoolSeams
{
    private readonly WalkLevel _level;
    private readonly WalkLevelData _data;

    /// <param name="level">The built level — the per-area safety-area lines
    /// come from here.</param>
    /// <param name="data">The built level data — the water tile.</param>
    public WalkEffectPoolSeams(WalkLevel level, WalkLevelData data)
    {
        _level = level;
        _data = data;
        // A fixed seed of 1, so each built level replays the same effect sequence from the start.
        Crt = new CrtRandom(1u);
    }

    /// <summary>The CRT stream every visual effect draws from.</summary>
    public CrtRandom Crt { get; }

    /// <summary>CRTRandom: the next value of <see cref="Crt"/>.</summary>
    public int CrtRandom()
    {
        // Every call advances the one shared stream, so an extra call here shifts what Bursts and
        // the other users draw next.
        return Crt.Next();
    }

    public ILevelAreas Areas
    {
        get
        {
            return _level;
        }
    }

    /// <summary>The surface lines for air-hit waterline clipping;
    /// <c>null</c> when there are none.</summary>
    public SurfaceLines Surfaces { get; set; }

    /// <summary>AirHit-family peek: clip at the waterline through the
    /// surface seam.</summary>
    public void AirHit(Vec3 from, ref Vec3 to)
    {
        // With no surface lines, to is left as passed and no clipping happens.
        Surfaces?.AirHit(from, ref to, 0);
    }

    /// <summary>TWater::TestTile: the water-or-obstacle flag test (through
    /// <see cref="TerrainWaterTile"/>).</summary>
    public bool WaterTile(Vec3 at, out float surface)
    {
        // Answers from the built level's water data.
        return TerrainWaterTile.Test(_data.Water, at, out surface);
    }
}
