namespace QUAVIRA.Core.PartyMovement;

/// <summary>
/// The world moves, sounds and messages the latch reaches through.
/// </summary>
public interface ILatchSeams
{
    /// <summary>The frame time step.</summary>
    int FrameMs { get; }

    /// <summary>The update frequency.</summary>
    int UpdateFrequency { get; }

    /// <summary>The latch is lost.</summary>
    void Lost(int member);

    /// <summary>Drag a creature body to the point.</summary>
    void DragBody(int monster, Vec3 to);

    /// <summary>Drag a prop to the point.</summary>
    void DragProp(QUAVIRA.Core.Physics.WorldObject prop, Vec3 to, bool alone);

    /// <summary>Tell the client a prop's move.</summary>
    void Move(QUAVIRA.Core.Physics.WorldObject prop, Vec3 old, byte mode);

    /// <summary>Play the prop's pushed sound.</summary>
    void Pushed(QUAVIRA.Core.Physics.WorldObject prop);
}
