using QUAVIRA.Core.Collision;
using QUAVIRA.Core.Fight;
using QUAVIRA.Core.PartyMovement;
using QUAVIRA.Core.Physics;
using QUAVIRA.Core.World;

namespace QUAVIRA.Core.Events;

/// <summary>AnimatePropsCheck (sub_404BA0): the props' sequences, textures and moves.</summary>
public sealed class PropAnimation
{
    private EventWorld w;
    private EventDeedState state;
    private IEventDeedSeams deed;
    private IPropAnimationSeams seams;

    public PropAnimation(EventWorld w, EventDeedState state, IEventDeedSeams deed, IPropAnimationSeams seams)
    {
        this.w = w; this.state = state; this.deed = deed; this.seams = seams;
    }

    private const int StepMs = 62;
    private const short Sequence = 1;
    private const short Textures = 2;
    private const short Walk = 4;

    /// <summary>The once-a-frame work (sub_404BA0).</summary>
    public void Frame()
    {
        // The work runs at most once per 62 ms. At 16 ms frames the timer goes 62, 46, 30, 14, and
        // the fourth frame runs it.
        if (state.PropAnimTimer > w.FrameMs) { state.PropAnimTimer -= w.FrameMs; return; }
        state.PropAnimTimer = StepMs;

        for (int i = 0; i < state.PropMoveCount; i++)
        {
            var e = state.PropMoves[i];
            // Kind is a bit set, so one entry may animate, retexture and walk in the same step.
            if ((e.Kind & Sequence) != 0) Animate(e);
            if ((e.Kind & Textures) != 0) seams.UpdateTextures(e.Textured);
            if ((e.Kind & Walk) != 0 && w.Objects.TerrainObjects.TryGetValue(e.ObjectSlot, out var o))
                Move(e.ObjectSlot, o, e.Speed, e.Goal);
        }
    }

    /// <summary>AnimateProp (sub_404220): stepped along its sequence; past its end, the next sequence, if any, starts from its first frame.</summary>
    public void Animate(PropMove e)
    {
        if (!w.Objects.TerrainObjects.TryGetValue(e.ObjectSlot, out var o)) return;
        var seq = o.Sequences[e.Progress];
        // A sequence whose first frame is above its last plays backward.
        if (seq.First > seq.Last)
        {
            o.Frame -= 1;
            if (seq.Last <= o.Frame) return;
        }
        else
        {
            o.Frame += 1;
            if (seq.Last >= o.Frame) return;
        }
        // Progress is the current sequence and Speed the next one. A Speed of 0 loops the current
        // sequence. After a switch, the new one loops.
        if (e.Speed != 0) e.Progress = e.Speed;
        o.Frame = o.Sequences[e.Progress].First;
    }

    /// <summary>MovePropCheck (sub_404440): a step toward the goal, and the move ends on reaching it.</summary>
    public void Move(int slot, WorldObject o, int delay, Vec3 to)
    {
        // Paced against the frame time; never past the goal.
        float step = (float)((double)delay * w.FrameMs / w.UpdateRate);
        float left = PartyOrders.Distance(o.Position, to);
        if (step > left) step = left;

        // The object leaves the grid before it moves and re-enters after, so the grid holds its
        // new place.
        deed.ObjectLeavesGrid(slot);
        o.Position = VectorMath.Sum(o.Position, VectorMath.Scale(VectorMath.Normalized(VectorMath.Delta(o.Position, to)), step));
        deed.PlaceCollisionBase(slot);
        deed.RegisterOnTerrain(slot);
        deed.ObjectEntersGrid(slot);

        if (w.MultiPlayer && w.Controller) deed.TellMoved([slot]);

        // Within one unit of the goal, every entry on the object is dropped, sequences and
        // textures included.
        if (PartyOrders.Distance(o.Position, to) < 1f) Remove(o);
    }

    /// <summary>SetPropAni (sub_403720): a prop set to play a sequence, and the one after it.</summary>
    public void SetSequence(int slot, int sequence, int next)
    {
        // The slot just past the count is reused. The count never passes 1023.
        ref var e = ref state.PropMoves[state.PropMoveCount];
        // An existing entry keeps its Goal and Textured from before, since only these fields are
        // set.
        e ??= new();
        e.ObjectSlot = slot;
        e.Progress = (short)sequence;
        e.Speed = (short)next;
        e.Kind = Sequence;
        w.Objects.TerrainObjects[slot].Frame = w.Objects.TerrainObjects[slot].Sequences[e.Progress].First;
        if (state.PropMoveCount + 1 < 1024) state.PropMoveCount++;
    }

    /// <summary>state_del_prop (sub_403830): every move on the object, the slot closed up afterwards.</summary>
    public void Remove(WorldObject o)
    {
        for (int i = 0; i < state.PropMoveCount;)
        {
            var e = state.PropMoves[i];
            var match = w.Objects.TerrainObjects.TryGetValue(e.ObjectSlot, out var candidate);
            // Sequence and walk entries match through their slot's object; texture entries match
            // through Textured.
            if (((e.Kind & (Sequence | Walk)) != 0 && o == (match ? candidate : null)) || ((e.Kind & Textures) != 0 && o == e.Textured))
            {
                state.PropMoveCount--;
                // Entries are copied into the objects already held, so no two slots share one
                // entry when SetSequence reuses a slot.
                for (int j = i; j < state.PropMoveCount; j++) state.PropMoves[j].CopyFrom(state.PropMoves[j + 1]);
            }
            else i++;
        }
    }
}
