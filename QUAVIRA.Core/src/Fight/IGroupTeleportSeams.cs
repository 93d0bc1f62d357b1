namespace QUAVIRA.Core.Fight;

/// <summary>
/// Where the group teleport meets the world.
/// </summary>
public interface IGroupTeleportSeams
{
    /// <summary>Teleport one member to the base.</summary>
    void ToBase(int who, Vec3 at);
}
