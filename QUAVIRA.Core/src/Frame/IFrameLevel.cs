namespace QUAVIRA.Core.Frame;

/// <summary>
/// The level queries a frame reaches through.
/// </summary>
public interface IFrameLevel
{
    int InteriorOnly(Vec3 position);
    int AreaAt(Vec3 position);
    int LeafContents(int area, Vec3 point);
    bool AreaStreamed(int area);
    /// <summary>
    /// The answer depends on the wave phase as well as the point.
    /// </summary>
    bool IsUnderTerrainWater(Vec3 point, int wavePhase);
}
