namespace QUAVIRA.Core.Fight;

/// <summary>
/// A scene object whose animation is still waiting for its play time.
/// </summary>
public struct SceneAnimation
{
    /// <summary>
    /// Pending and Sequence are shorts, matching the short sequence that
    /// IFightWorldSeams.SceneAnimationTold takes.
    /// </summary>
    public QUAVIRA.Core.Physics.WorldObject Object;
    public short Pending;
    public short Sequence;
    public int Time;
}
