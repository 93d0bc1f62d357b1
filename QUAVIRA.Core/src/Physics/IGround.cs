/*
 * Declares one call that adjusts a base position by a lift height and returns the new position.
 */
namespace QUAVIRA.Core.Physics;

public interface IGround
{
    Vec3 AdjustBase(Vec3 at, float lift);
}
