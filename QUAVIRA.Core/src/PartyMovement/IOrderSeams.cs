using QUAVIRA.Core.Physics;

namespace QUAVIRA.Core.PartyMovement;

/// <summary>
/// The world reads and writes the order dispatcher reaches through.
/// </summary>
public interface IOrderSeams
{
    /// <summary>The level's area table.</summary>
    ILevelAreas Areas { get; }

    /// <summary>The member's item in a slot.</summary>
    int ItemInSlot(int member, int slot);

    /// <summary>The map slot's object and its prop kind.</summary>
    (int Object, PropKind? State) Prop(int slot);

    /// <summary>The level's special-switch object tag.</summary>
    uint SpecialSwitchTag();

    /// <summary>Run a deed now.</summary>
    void Do(OrderDeed deed, int member, uint target, int extra);

    /// <summary>Send a text line.</summary>
    void Talk(int member, int message);

    /// <summary>Tell the client the member's orders.</summary>
    void OrdersTold(int member);

    /// <summary>The point is open in the area.</summary>
    bool IsOpen(int area, Vec3 point);

    /// <summary>The level ground.</summary>
    IGround Ground { get; }

    /// <summary>The camera's hit between two points.</summary>
    Vec3 CameraHit(Vec3 from, Vec3 to);

    /// <summary>The creature's attachment point, <c>null</c> when there is none.</summary>
    Vec3? AttachPoint(WorldObject creature);
}
