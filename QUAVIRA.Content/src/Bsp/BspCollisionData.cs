using QUAVIRA.Core;
using QUAVIRA.Core.Collision;

namespace QUAVIRA.Content.Bsp;

/// <summary>
/// Turns the decoded arrays of a BSP level into the runtime collision structures
/// from QUAVIRA.Core: the level's collision hull and one placed record per model.
/// </summary>
public static class BspCollisionData
{
    /// <summary>
    /// The level's clip hull.
    /// </summary>
    public static CollisionHull ToCollisionHull(this BspLevel level)
    {
        // Order is kept, so plane and child indices in the nodes still point at the same entries.
        var planes = level.Planes.Select(p => new HullPlane(ToVec3(p.Normal), p.Distance)).ToArray();
        var clipNodes = level.ClipNodes.Select(n => new HullNode(n.PlaneIndex, n.FrontChild, n.BackChild)).ToArray();
        // Each model's head nodes are copied in model order.
        var models = level.Models.Select(m => m.HeadNodes.ToArray()).ToArray();
        var nodes = level.Nodes.Select(n => new HullNode(n.PlaneIndex, n.FrontChild, n.BackChild)).ToArray();
        // Leaf contents are widened to int for the hull.
        var leafContents = level.Leaves.Select(l => (int)l.Contents).ToArray();
        return new CollisionHull(planes, clipNodes, models, nodes, leafContents);
    }

    /// <summary>
    /// One record per model, index for index with level.Models. The remaining flags and fields are
    /// left false or default.
    /// </summary>
    public static PlacedModel[] ToPlacedModels(this BspLevel level) => level.Models
        .Select(m => new PlacedModel(ToVec3(m.Mins), ToVec3(m.Maxs), ToVec3(m.Origin), false,
            default(Vec3), default(Mat3), false))
        .ToArray();

    /// <summary>
    /// Converts to the Core vector type the collision structures use.
    /// </summary>
    private static Vec3 ToVec3(System.Numerics.Vector3 v) => new(v.X, v.Y, v.Z);
}
