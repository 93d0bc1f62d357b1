/*
 * Holds the world state that event deeds read and write, along with two value records and the
 * queued prop-move entry. EventEffects.SetPropMove writes WalkKind entries into PropMoves at
 * PropMoveCount. Occupied is a flat table with 16 slots per spoke.
 */
using QUAVIRA.Core.Atmosphere;
using QUAVIRA.Core.Missiles;
using QUAVIRA.Core.Physics;

namespace QUAVIRA.Core.Events;

// World state the event deeds share: weather, occupied slots, ready
// modes, hazards, the segment request and the queued prop moves.
public sealed class EventDeedState
{
    public Weather Weather { get; init; } = new();

    public int[] Occupied { get; } = new int[256];
    public const int UseItemMode = 17;
    public const int SlotsPerSpoke = 16;

    public int[] ReadyMode { get; init; } = new int[6];

    /// <summary>
    /// Copies the first 16 entries of slots into the block for that spoke, which starts at spoke *
    /// 16; spoke 3, for example, fills entries 48 to 63. slots must hold at least 16 entries, and
    /// spokes 0 to 15 fit in the 256 entries.
    /// </summary>
    public void SeedOccupied(int spoke, IReadOnlyList<int> slots)
    {
        for (int i = 0; i < SlotsPerSpoke; i++)
        {
            Occupied[spoke * SlotsPerSpoke + i] = slots[i];
        }
    }

    /// <summary>
    /// Each of the six entries starts at -1, while each ReadyMode entry starts at zero.
    /// </summary>
    public int[] ReadyData { get; init; } = [-1, -1, -1, -1, -1, -1];

    public IReadOnlyList<HazardKind> Pools { get; set; } = Array.Empty<HazardKind>();
    public IReadOnlyList<HazardKind> Fires { get; set; } = Array.Empty<HazardKind>();

    public SegmentRequest Segment;
    public int TownNumber;

    public int GameState;

    public const int LeaveLevelState = 14;

    public int EndingMovie;

    public const int PropMoveCapacity = 1024;
    public PropMove[] PropMoves { get; } = new PropMove[PropMoveCapacity];
    /// <summary>
    /// The index of the next free entry in PropMoves. SetPropMove stops raising it at 1023, so
    /// every later move overwrites entry 1023.
    /// </summary>
    public int PropMoveCount;
    public int PropAnimTimer;

    public const short WalkKind = 4;
    public const short SequenceKind = 1;
    public const short TexturesKind = 2;

    public bool[] PanelDirty { get; init; } = new bool[6];
}

public readonly record struct SegmentRequest(
    int Segment,
    int Bsp,
    int Switch,
    int Status,
    int Bounds);

public readonly record struct HazardKind(
    int A,
    int B,
    int C,
    short Kind,
    int Period);

// One queued move of a world object: where it is and where it is going.
public sealed class PropMove
{
    public int ObjectSlot;
    public short Progress;
    public short Speed;
    public short Kind;
    public WorldObject? Textured;
    public Vec3 Goal;

    /// <summary>
    /// Copies all six fields of other into this entry.
    /// </summary>
    public void CopyFrom(PropMove other)
    {
        (ObjectSlot, Progress, Speed, Kind, Textured, Goal) =
            (other.ObjectSlot, other.Progress, other.Speed,
             other.Kind, other.Textured, other.Goal);
    }
}
