using QUAVIRA.Content.Objects;
namespace QUAVIRA.Content.Saves;
/// <summary>
/// A level segment in the state a fresh load leaves it, before any save has touched it.
/// </summary>
public static class FreshSegment
{
    /// <summary>Hold slots per segment.</summary>
    private const int HoldSlots = 32;
    /// <summary>Active-NPC link words.</summary>
    private const int ActiveNpcWords = 128;
    /// <summary>Bytes of the per-object occupied bit-array.</summary>
    private const int OccupiedBytes = 64;
    /// <summary>The empty queue link.</summary>
    private const int EmptyQueue = -1;
    /// <summary>
    /// The segment a fresh load builds: the level's props and items in place, no events but the traps, an empty occupied bit-array, empty queues and cleared held state.
    /// </summary>
    public static LevelSegment Of(int spoke, LevelObjects lists, int firstObject, IReadOnlyList<SavedTrap> traps)
    {
        // Only props and items become objects; Frame starts at 0, and Visible is 0 for entries
        // that start off, else 1.
        var objects = lists.Entries
            .Where(e => e.Kind is ObjectKind.Prop or ObjectKind.Item)
            .Select(e => new SegmentObject(e.Slot, e.TypeId, e.Kind == ObjectKind.Prop, e.Position, e.Rotation, 0, (byte)(e.StartsOff ? 0 : 1)))
            .ToList();
        // Traps are the only events kept. The occupied bit-array is 64 zeroed bytes, which is 512
        // bits, and both queue links start at -1.
        var events = new SegmentEvents([], [], [], [], traps, new byte[OccupiedBytes], EmptyQueue,
            EmptyQueue, Array.Empty<short>(), Array.Empty<short>(), [], [], [], []);
        return new LevelSegment(firstObject, lists.ObjectCount, objects, lists.CreatureCount,
            Array.Empty<HoldTrigger>(), [], [])
        {
            ObjectTags = lists.ObjectTags,
            BspObjectFirst = lists.BspObjectFirst,
            Events = events,
            Unread = new SegmentBytes(lists.BspObjectNext, new int[HoldSlots], new float[HoldSlots],
                new int[ActiveNpcWords], [], spoke),
        };
    }
    /// <summary>
    /// The fresh segment with the held state of another segment carried over: hold creatures and radii, active NPCs and the message queue; the fresh segment unchanged when either has no unread block.
    /// </summary>
    public static LevelSegment Carrying(LevelSegment fresh, LevelSegment left)
    {
        // Only the four held fields come from the other segment; the BSP links and spoke stay the
        // fresh segment's. The with copy shares the carried arrays and does not copy them.
        var unread = fresh.Unread;
        var carried = left.Unread;
        return unread is null || carried is null ? fresh :
            fresh with { Unread = unread with { HoldCreatures = carried.HoldCreatures, HoldRadii = carried.HoldRadii,
                ActiveNpcs = carried.ActiveNpcs, MessageQueue = carried.MessageQueue } };
    }
}
