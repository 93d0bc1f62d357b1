namespace QUAVIRA.Core.Fight;

/// <summary>
/// The world calls the rider swap needs from its host.
/// </summary>
public interface IRiderSwapSeams
{
    /// <summary>Take a rider off a creature's back list.</summary>
    void RemoveFromMount(int rider, int mount);

    /// <summary>A creature's model height.</summary>
    float ModelHeight(int creature);

    /// <summary>Put a rider on a mount.</summary>
    int AddToMount(int rider, int mount);

    /// <summary>Adjust the rider's place on the mount.</summary>
    void AdjustRider(int rider, int mount);

    /// <summary>End a creature's walk.</summary>
    void EndWalk(int creature);
}
