using QUAVIRA.Core.Collision;
using QUAVIRA.Core.Creatures;

namespace QUAVIRA.Core.Physics;

/// <summary>The per-frame displacement and turn that a model's animation carries,
/// applied to a body's position and orientation.</summary>
public sealed class ModelFrameMotion
{
    /// <summary>
    /// Bits for the dropped argument; each zeroes one axis of the displacement before it is turned.
    /// </summary>
    public const int NoX = 1, NoY = 2, NoZ = 4;
    private IReadOnlyList<Vec3> turns, moves;
    private IReadOnlyList<float>? heights;
    private const int AskedWalk = 6;

    public ModelFrameMotion(IReadOnlyList<Vec3> turns, IReadOnlyList<Vec3> moves,
        IReadOnlyList<float>? heights = null)
    {
        this.turns = turns;
        this.moves = moves;
        this.heights = heights;
    }

    /// <summary>The height for an animation frame; null for a model that has no
    /// heights or a frame outside them.</summary>
    public float? Height(int frame) => heights != null && (uint)frame < (uint)heights.Count ? heights[frame] : null;

    /// <summary>A body without a turning object that has frame motion follows it;
    /// while walking the Z displacement is dropped.</summary>
    public static void Follow(WorldObject body, Creature c, TrigTables trig)
    {
        // A body with a turning object keeps both position and orientation.
        if (body.HasTurningObject || body.FrameMotion is not { } translation) return;
        // Walking means moving to a position or playing the walk sequence chosen with AskedWalk.
        var walking = c.Action == CreatureAction.Walking
            || c.AnimSeq == AnimationChoices.WalkSequence(c, body.Animations, AskedWalk);
        // Apply already turns the body; the step it returns used the orientation from before that
        // turn.
        var step = translation.Apply(body, walking ? ModelFrameMotion.NoZ : 0, trig);
        body.Position = VectorMath.Sum(body.Position, step);
    }
    public int Count => moves.Count;

    // Turns the object by the frame's turn and returns the frame's displacement
    // turned by the object's previous orientation.
    public Vec3 Apply(WorldObject obj, int dropped, TrigTables trig)
    {
        var (step, turned) = Applied(obj.Frame, obj.Orientation, dropped, trig);
        obj.Orientation = turned;
        return step;
    }

    /// <summary>The same, without writing back to an object: the turned
    /// displacement and the new orientation.</summary>
    public (Vec3 Step, Mat3 Orientation) Applied(int frame, Mat3 orientation, int dropped, TrigTables trig)
    {
        // The unsigned compare also rejects negative frames; such a frame gives no step and keeps
        // the orientation.
        if ((uint)frame >= (uint)moves.Count) return (default, orientation);
        var displacement = moves[frame];
        displacement = new(
            (dropped & NoX) != 0 ? 0f : displacement.X,
            (dropped & NoY) != 0 ? 0f : displacement.Y,
            (dropped & NoZ) != 0 ? 0f : displacement.Z);
        // The step is turned by the orientation from before this frame's turn.
        var step = ModelAttachments.Turned(displacement, orientation);
        var turn = turns[frame];
        // Built from identity: Y first, then Z, then X, each angle through Chop; the product puts
        // the frame turn ahead of the current orientation.
        var model = trig.TurnX(trig.TurnZ(trig.TurnY(Mat3.Identity, X87.Chop(turn.Y)), X87.Chop(turn.Z)), X87.Chop(turn.X));
        return (step, Mat3.Product(model, orientation));
    }
}
