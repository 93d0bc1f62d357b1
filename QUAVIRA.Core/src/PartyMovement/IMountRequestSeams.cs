namespace QUAVIRA.Core.PartyMovement;

/// <summary>
/// The world reads and the host calls the mount request reaches through.
/// </summary>
public interface IMountRequestSeams
{
    /// <summary>Take a rider off a mount.</summary>
    void Dismount(int rider, int mount);

    /// <summary>
    /// Put a rider on a mount.
    /// </summary>
    int AddToMount(int rider, int mount);

    /// <summary>Adjust the rider's place on the mount.</summary>
    void AdjustRider(int rider, int mount);

    /// <summary>End a creature's walk.</summary>
    void EndWalk(int creature);

    /// <summary>Play a sound at the mount.</summary>
    void Sound(int sound, int mount);

    /// <summary>A member says a line.</summary>
    void Talk(int member, int line, string text);

    /// <summary>A creature's name.</summary>
    string Name(int creature);
}
