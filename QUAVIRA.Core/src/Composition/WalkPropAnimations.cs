using QUAVIRA.Core.Events;
using QUAVIRA.Core.Physics;

namespace QUAVIRA.Core.Composition;

/// <summary>The prop-animation state the level's load assembles: the animated prop records back to their objects, and the hand starts (assemble, DATAFLOW-b0c6e940707f026d).</summary>
public static class WalkPropAnimations
{
    // Object-record flags the animation starts read (DoPropAnimation, DATAFLOW-0dcdc08f0c21d01f).
    private const byte AnimatedModelBit = 128;
    private const byte AnimatedTextureBit = 64;

    private const int PropMoveTableSize = 1024;

    /// <summary>The hand-started prop animations, in object order (DoPropAnimation, DATAFLOW-0dcdc08f0c21d01f).</summary>
    /// <remarks>A fresh start sets the moving prop's frame to its timeline's first frame; props whose timeline has no frames are not started.</remarks>
    public static void Start(IReadOnlyDictionary<int, WorldObject> objects, IReadOnlyDictionary<int, StartingProp> records,
        EventDeedState state, bool fresh)
    {
        // Sorted by slot, so start order and table positions don't depend on dictionary order.
        foreach (var (slot, body) in objects.OrderBy(o => o.Key))
        {
            // Objects without a prop record are never started.
            if (!records.TryGetValue(slot, out var prop)) continue;
            // A prop with both bits set gets two entries, a model one then a texture one.
            if ((prop.Kind & AnimatedModelBit) != 0 && body.Sequences.Count > 0)
            {
                // Only a fresh start rewinds the frame; otherwise the body keeps the frame it
                // already has.
                if (fresh) body.Frame = body.Sequences[0].First;
                Add(state, new() { ObjectSlot = slot, Progress = 0, Speed = 0, Kind = 1 });
            }
            if ((prop.Kind & AnimatedTextureBit) != 0 && body.TextureFrames.Count > 0)
                Add(state, new() { ObjectSlot = slot, Kind = 2, Textured = body });
        }
    }

    private static void Add(EventDeedState state, PropMove entry)
    {
        state.PropMoves[state.PropMoveCount] = entry;
        // The count stops at 1023, so once full, each further entry overwrites index 1023 instead
        // of growing the table.
        if (state.PropMoveCount + 1 < PropMoveTableSize) state.PropMoveCount++;
    }
}
