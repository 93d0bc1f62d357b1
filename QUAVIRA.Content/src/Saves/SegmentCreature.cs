namespace QUAVIRA.Content.Saves;

using QUAVIRA.Core;
using QUAVIRA.Core.Physics;

/// <summary>
/// A decoded per-creature segment: position, attachments, movement, targeting,
/// riding links, the man record and physics state.
/// </summary>
public sealed record SegmentCreature(
    int Slot,
    int RecordId,
    Vec3 Position,
    Vec3 Angles,
    IReadOnlyList<short> AttachedItems,
    int AiFlags,
    byte Visible,
    Vec3 WalkGoal,
    SavedManRecord Man,
    Vec3 LastStep,
    int WalkDistance,
    int LockedTarget,
    int TargetFlag,
    int Target,
    int CurrentSpell,
    int CurrentItem,
    short Riding,
    short Mount,
    ushort MoveFlags,
    byte PhysicsState,
    float FallTime,
    Vec3 ImpulseDirection,
    float ImpulseSpeed,
    Vec3 Offset,
    SavedTurning Turning)
{
    /// <summary>The creature's fight words, or null when they are not available.</summary>
    public SegmentFightWords? FightWords { get; init; }

    /// <summary>Shadow state; -1 unless set.</summary>
    public int Shadow { get; init; } = -1;

    /// <summary>
    /// Height is 0 when not set, whereas Shadow is -1.
    /// </summary>
    public float Height { get; init; }

    /// <summary>Byte-exact backing for the original record. Null once edited.</summary>
    internal SegmentCreatureBytes? Unread { get; init; }

    /// <summary>The mount's owned copy of its riding man, if any.</summary>
    public byte[]? MountRecord { get; init; }

    /// <summary>The mount record kept in the original bytes, or null when there are none.</summary>
    public byte[]? SavedMountRecord() => Unread?.MountRecord;
}

/// <summary>
/// Raw sections of the creature's original bytes, kept so an unedited creature can be written back
/// exactly. Unread holds this record and is null once the creature is edited. SavedMountRecord
/// reads MountRecord from here, not from the mount's own MountRecord copy.
/// </summary>
internal sealed record SegmentCreatureBytes(
    byte[] AttachFlags,
    byte[] AttachExtensions,
    byte[] Man,
    byte[] MountRecord,
    int Word294);
