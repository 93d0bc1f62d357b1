using QUAVIRA.Core.PartyMovement;
using QUAVIRA.Core.Physics;

namespace QUAVIRA.Core.Composition;

/// <summary>
/// The latch's actions (latch.cpp) - Wolf's <c>Setup_Prop_Move(prop, mode, true, false,
/// false)</c> and <c>Push_Extensions</c> - which the walk carries as the object-move path and the
/// extensions push sweep, with the frame time and update frequency read from the updater.
/// </summary>
public sealed class WalkLatchSeams : ILatchSeams
{
    /// <summary>
    /// These are stored as functions and read on every access, so a change in the updater's timing
    /// shows up at once.
    /// </summary>
    readonly Func<int> _frameMs;
    readonly Func<int> _updateFrequency;
    readonly LatchPulls _pulls;
    readonly WalkObjectMoveSeams? _moves;
    readonly List<Physics.WorldObject>? _pushList;

    /// <summary>
    /// <paramref name="frameMs"/> is the one updater's frame time, <paramref name="updateFrequency"/>
    /// the level movement's per-frame length, <paramref name="pulls"/> the drag pulls, and
    /// the optional move seams move the prop and flush the pushed extensions through the push list
    /// (<paramref name="pushList"/>; <c>null</c> leaves pushes untracked).
    /// </summary>
    public WalkLatchSeams(Func<int> frameMs, Func<int> updateFrequency, LatchPulls pulls, WalkObjectMoveSeams? moves = null,
        List<Physics.WorldObject>? pushList = null)
    {
        _frameMs = frameMs;
        _updateFrequency = updateFrequency;
        _pulls = pulls;
        _moves = moves;
        _pushList = pushList;
    }

    /// <inheritdoc />
    public int FrameMs => _frameMs();

    /// <inheritdoc />
    public int UpdateFrequency => _updateFrequency();

    /// <inheritdoc />
    public void Lost(int member) => LatchLetGo?.Invoke(member);

    /// <summary>The let-go seam - the composition wires it; unset, nothing else happens.</summary>
    public Action<int>? LatchLetGo { get; init; }

    /// <inheritdoc />
    public void DragBody(int monster, Vec3 to) =>
        _pulls.Body(_pulls.BodyOf(monster), to);

    /// <inheritdoc />
    public void DragProp(Physics.WorldObject prop, Vec3 to, bool alone) =>
        _pulls.Prop(prop, to, alone);

    /// <inheritdoc />
    public void Move(Physics.WorldObject prop, Vec3 old, byte mode) =>
        _moves?.Move(new MoveRequest { OldPosition = old, Object = prop, Radius = 0, Mode = mode });

    /// <inheritdoc />
    public void Pushed(Physics.WorldObject prop)
    {
        // With no push list, a push is neither recorded nor flushed to the move seams.
        if (_pushList is null)
        {
            return;
        }
        // Contains keeps each prop in the list once. It is a linear scan over the list.
        if (!_pushList.Contains(prop))
        {
            _pushList.Add(prop);
        }
        // The list is never cleared here, so each call flushes every prop added so far, not only
        // this one.
        _moves?.PushedExtensions(_pushList);
    }
}
