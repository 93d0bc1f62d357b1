using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.Physics;
using QUAVIRA.Core.World;
namespace QUAVIRA.Core.Composition;

/// <summary>The ship's turning body: each press's turn is executed through this seam.</summary>
public sealed class WalkShipSeams : IShipSeams
{
    private ObjectWorld _world;
    private TurningMover _mover;
    private List<WorldObject> _pushList;
    private Func<WalkObjectExtensions> _extensions;
    public WalkShipSeams(ObjectWorld world, TurningMover mover, List<WorldObject> pushList, Func<WalkObjectExtensions> extensions)
    {
        _world = world;
        _mover = mover;
        _pushList = pushList;
        _extensions = extensions;
    }

    /// <summary>Turns the body through <see cref="TurningMover.Rotate"/>, recording the pushes;
    /// <i>angle</i> is the body's heading.</summary>
    public bool RotateBody(int slot, float step, out float angle)
    {
        // Angle stays 0 and Rotate is skipped when the slot has no object or no turning body.
        angle = 0;
        // Pushes collect in the shared _pushList, which BodyTurned later hands on.
        return _world.CreatureObjects.GetValueOrDefault(slot)?.Turning is { } body
            && _mover.Rotate(body, step, _pushList, out angle);
    }

    /// <summary>Hands the bodies the new heading pushed to the extensions' push callbacks.</summary>
    public void BodyTurned() => _extensions()?.Pushed(_pushList);
}
