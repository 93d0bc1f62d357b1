namespace QUAVIRA.Core.Physics;

/// <summary>
/// The legacy physics parameter block for one move of an object.
/// </summary>
public sealed class MoveRequest
{
    public Vec3 OldPosition;
    /// <summary>
    /// Required: every initializer must set Object. The other fields start at zero.
    /// </summary>
    public required WorldObject Object;
    public float Radius;
    public byte Mode;
    public Vec3 PushVector;
    public int WallHit;
    public int HitObject;
}
