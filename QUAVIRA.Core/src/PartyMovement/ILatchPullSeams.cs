namespace QUAVIRA.Core.PartyMovement;

/// <summary>
/// The world motion the pull step reaches through.
/// </summary>
public interface ILatchPullSeams
{
    /// <summary>Move a body.</summary>
    void Move(QUAVIRA.Core.Physics.MoveRequest request);

    /// <summary>The pushed extensions.</summary>
    void PushedExtensions(System.Collections.Generic.List<QUAVIRA.Core.Physics.WorldObject> pushList);
}
