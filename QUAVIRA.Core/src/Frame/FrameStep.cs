namespace QUAVIRA.Core.Frame;

/// <summary>
/// The steps of a frame.
/// </summary>
public enum FrameStep
{
    /// <summary>
    /// Passed to ISimulationSeams.Reached. The values run 0 to 3 in declaration order.
    /// </summary>
    Creatures,
    Area,
    TerrainState,
    Sky,
}
