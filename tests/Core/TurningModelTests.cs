using QUAVIRA.Core;
using QUAVIRA.Core.Collision;
using QUAVIRA.Core.Physics;
using Xunit;

namespace QUAVIRA.Tests.Core;

/// <summary>A turning model's own hulls, each walked from its head node.</summary>
public class TurningModelTests
{
    [Fact]
    public void Each_hull_reports_the_contents_of_its_own_tree()
    {
        // Hull 1's tree at node 0 is solid behind X 0 and hull 2's at node 1 is solid behind X 10,
        // so X 5 is clear for the standing hull and solid for the tall one.
        var planes = new[] { new HullPlane(new Vec3(1f, 0f, 0f), 0f), new HullPlane(new Vec3(1f, 0f, 0f), 10f) };
        var nodes = new[] { new HullNode(0, -1, -2), new HullNode(1, -1, -2) };
        var hull = new CollisionHull(planes, nodes, [[0, 0, 1]], [], []);
        var box = new HullBox(default, default);
        var model = new TurningModel("ship", new BspMover(hull, [default], new ClipHullSizes(box, box, box, box)));

        Assert.Equal(-1, model.ContentsAt(new Vec3(5f, 0f, 0f), 1));
        Assert.Equal(-2, model.ContentsAt(new Vec3(5f, 0f, 0f), 2));
    }
}
