namespace QUAVIRA.Core.PartyMovement;

/// <summary>
/// The world effects the mount handoff reaches through.
/// </summary>
public interface IMountSeams
{
    /// <summary>Prepare a creature for the handoff.</summary>
    void Prepare(int monster);

    /// <summary>The creature's seat count.</summary>
    int Seats(int slot);

    /// <summary>The rider in a creature's seat.</summary>
    int Rider(int slot, int seat);

    /// <summary>The riders follow the creature's turns.</summary>
    bool RidersFollowTurns(int slot);

    /// <summary>The creature wears a saddle.</summary>
    bool HasSaddle(int monster);

    /// <summary>The base point of an attachment.</summary>
    Vec3 AttachBase(int monster, int attach);

    /// <summary>Take a body off the level's lists at a point.</summary>
    void Unlist(QUAVIRA.Core.Physics.WorldObject body, Vec3 at);

    /// <summary>Put the body back on the level's lists at a point.</summary>
    void List(QUAVIRA.Core.Physics.WorldObject body, Vec3 at);

    /// <summary>Turn the creature to a heading.</summary>
    void Turn(int monster, int heading);
}
