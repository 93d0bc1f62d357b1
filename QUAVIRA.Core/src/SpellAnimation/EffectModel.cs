using QUAVIRA.Core.Collision;

namespace QUAVIRA.Core.SpellAnimation;

/// <summary>
/// The model and frame an effect draws with - pieces, shields, booms and the
/// rest.
/// </summary>
public sealed class EffectModel
{
    /// <summary>The model, by its handle in the model table.</summary>
    public int Handle { get; init; }

    /// <summary>Where the model is.</summary>
    public Vec3 Position;

    /// <summary>
    /// The current frame.
    /// </summary>
    public int Frame;

    /// <summary>The orientation it is drawn with.</summary>
    public Mat3 Orientation = Mat3.Identity;
}
