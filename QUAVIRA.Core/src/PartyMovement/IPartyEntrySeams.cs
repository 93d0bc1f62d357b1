namespace QUAVIRA.Core.PartyMovement;

/// <summary>
/// The level state and body bookkeeping the party entry reaches through.
/// </summary>
public interface IPartyEntrySeams
{
    /// <summary>The level ground.</summary>
    QUAVIRA.Core.Physics.IGround Ground { get; }

    /// <summary>The interior at a place.</summary>
    int InteriorAt(Vec3 at);

    /// <summary>Nothing blocks a body of this size at the place.</summary>
    bool SpaceFree(Vec3 at, float margin, int interior);

    /// <summary>The member's model lift.</summary>
    float ModelLift(int member);

    /// <summary>Take the body off the level's links.</summary>
    void Unfile(int member);

    /// <summary>Put the body back on the level's links.</summary>
    void Refile(int member);
}
