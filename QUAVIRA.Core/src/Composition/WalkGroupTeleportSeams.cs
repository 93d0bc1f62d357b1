using QUAVIRA.Core.Events;
using QUAVIRA.Core.Fight;

namespace QUAVIRA.Core.Composition;

/// <summary>The group seam of a teleport to base, over the movement rule.</summary>
public sealed class WalkGroupTeleportSeams : IGroupTeleportSeams
{
    private readonly EventMoves _moves;
    public WalkGroupTeleportSeams(EventMoves moves) => _moves = moves;
    /// <summary>
    /// Each member goes through the event movement rule's teleport to base.
    /// </summary>
    public void ToBase(int who, Vec3 at) => _moves.TeleportToBase(who, at);
}
