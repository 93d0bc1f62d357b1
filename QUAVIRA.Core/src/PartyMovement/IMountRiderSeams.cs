namespace QUAVIRA.Core.PartyMovement;

/// <summary>
/// The world reads the rider placement reaches through.
/// </summary>
public interface IMountRiderSeams
{
    /// <summary>Land the rider.</summary>
    void Land(int rider);

    /// <summary>The creature has the animation.</summary>
    bool HasAnimation(int creature, int sequence);

    /// <summary>The animation's first frame.</summary>
    int FirstFrame(int creature, int sequence);

    /// <summary>The model height at a frame.</summary>
    float ModelHeight(int creature, int frame);

    /// <summary>The mount wears a saddle.</summary>
    bool HasSaddle(int mount);

    /// <summary>The base point of an attachment.</summary>
    Vec3 AttachBase(int creature, int attach);
}
