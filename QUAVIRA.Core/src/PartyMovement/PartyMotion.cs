using System.Collections.Generic;
using System.Linq;
using QUAVIRA.Core.Creatures;

namespace QUAVIRA.Core.PartyMovement;

/// <summary>
/// The per-member tables that the party movement code reads and writes — one entry per party
/// member — held as one record for the whole party.
/// </summary>
public sealed class PartyMotion
{
    /// <summary>How many members a party holds.</summary>
    public const int Members = 6;

    /// <summary>How many camera control words each member keeps.</summary>
    public const int CameraControlWords = 17;

    /// <summary>
    /// Each of these arrays is indexed by member number, 0 to 5.
    /// </summary>
    public Vec3[] CameraRotation { get; } = new Vec3[Members];

    public Vec3[] DeltaMove { get; } = new Vec3[Members];

    public short[] OrderType { get; } = new short[Members];

    public byte[] OrderSpoke { get; } = new byte[Members];

    public uint[] OrderTarget { get; } = new uint[Members];

    public Vec3[] OrderPlace { get; } = new Vec3[Members];

    public byte[] OrderItem { get; } = new byte[Members];

    public bool[] PanelDirty { get; } = new bool[Members];

    public int[] CombatId { get; } = new int[Members];

    /// <summary>
    /// Select builds a separate array for each member, so no two members share control words.
    /// </summary>
    public int[][] CameraControl { get; } = Enumerable.Range(0, Members).Select(_ => new int[CameraControlWords]).ToArray();

    /// <summary>
    /// Indexed by row rather than by member; six rows fit the same length.
    /// </summary>
    public int[] BannerLeader { get; } = new int[Members]; // the leader of each row

    public int[] Follow { get; } = new int[Members]; // who this member walks behind

    public int[] LatchedProp { get; } = new int[Members];

    public int[] SpellLight { get; } = new int[Members];

    public int[] SpellBrite { get; } = new int[Members];

    public int[] SpiritEye { get; } = new int[Members];

    public int[] ReadyWait { get; } = new int[Members];

    public int[] ReadyLook { get; } = new int[Members];

    public int[] ActionLock { get; } = new int[Members];

    /// <summary>
    /// QueuedDeed is a struct, so each entry is its own copy. It starts with action, target and
    /// argument at -1 and flags at 0.
    /// </summary>
    public QueuedDeed[] ActionQueue { get; } = Enumerable.Repeat(new QueuedDeed(NoDeed, NoDeed, NoDeed, 0), Members).ToArray();

    /// <summary>The party's walking accumulator, shared across every member.</summary>
    public float MoveAccum;

    /// <summary>The party's running encounter state.</summary>
    public int ScreamFlag;

    /// <summary>The party's auto-jump countdown.</summary>
    public int AutoJumpClock;

    /// <summary>
    /// Clears every member at once rather than one named member.
    /// </summary>
    public const int EveryMember = -1;

    private const short NoDeed = -1;

    /// <summary>
    /// Clears a member's order type and spoke, nothing else.
    /// </summary>
    public void ClearOrder(int member)
    {
        OrderType[member] = 0;
        OrderSpoke[member] = 0;

        // the order's target, place and item are left as they are
    }

    /// <summary>
    /// Clears the order, the action lock and the queued action of <paramref name="member"/> — or of
    /// the whole party for <see cref="EveryMember"/>, and of nobody for any other negative number —
    /// and resets the creature's target.
    /// </summary>
    public void ClearActions(int member, IReadOnlyList<int> party, CreatureTable creatures)
    {
        // Any negative number other than EveryMember clears nobody.
        IReadOnlyList<int> members = member == EveryMember ? party : member < 0 ? [] : [member];
        foreach (int other in members)
        {
            // This leaves the order's target, place and item as they are.
            ClearOrder(other);

            ActionLock[other] = 0;
            // The argument is kept; only the action, target and flags are reset.
            ActionQueue[other] = ActionQueue[other] with { Action = -1, Target = -1, Flags = 0 };

            creatures[other].Target = -1;
            creatures[other].TargetFlag = 0;
        }
    }

    /// <summary>Copies another instance's values into this one.</summary>
    public void CopyFrom(PartyMotion other)
    {
        // CopyTo writes into the existing arrays, so references handed out earlier still see the
        // new values. Both instances hold arrays of the same length.
        other.CameraRotation.CopyTo(CameraRotation, 0);
        other.DeltaMove.CopyTo(DeltaMove, 0);
        other.OrderType.CopyTo(OrderType, 0);
        other.OrderSpoke.CopyTo(OrderSpoke, 0);
        other.OrderTarget.CopyTo(OrderTarget, 0);
        other.OrderPlace.CopyTo(OrderPlace, 0);
        other.OrderItem.CopyTo(OrderItem, 0);
        other.PanelDirty.CopyTo(PanelDirty, 0);
        other.CombatId.CopyTo(CombatId, 0);
        for (int m = 0; m < Members; m++)
        {
            // The control words are copied member by member. Copying the outer array would copy
            // only the inner array references, and the two instances would then share them.
            other.CameraControl[m].CopyTo(CameraControl[m], 0);
        }

        other.BannerLeader.CopyTo(BannerLeader, 0);
        other.Follow.CopyTo(Follow, 0);
        other.LatchedProp.CopyTo(LatchedProp, 0);
        other.SpellLight.CopyTo(SpellLight, 0);
        other.SpellBrite.CopyTo(SpellBrite, 0);
        other.SpiritEye.CopyTo(SpiritEye, 0);
        other.ReadyWait.CopyTo(ReadyWait, 0);
        other.ReadyLook.CopyTo(ReadyLook, 0);
        other.ActionLock.CopyTo(ActionLock, 0);
        // Entries are copied by value.
        other.ActionQueue.CopyTo(ActionQueue, 0);

        (MoveAccum, ScreamFlag, AutoJumpClock) = (other.MoveAccum, other.ScreamFlag, other.AutoJumpClock);
    }
}

/// <summary>An action waiting for a busy member to take it up.</summary>
public readonly record struct QueuedDeed(short Action, short Target, short Argument, byte Flags);

/// <summary>
/// The per-frame values computed once up front that the per-member motion code reads rather
/// than recomputes.
/// </summary>
public readonly record struct PartyFrame(
    FrameClock Clock,
    bool Ramping,
    int EncounterDistance,
    int Spoke,
    float PhaseMultiplier,
    bool Run,
    bool ViewOwnCamera,
    int Steered);

/// <summary>
/// The kind and mass of a stamped prop.
/// </summary>
public readonly record struct PropKind(byte Kind, byte Kind2, uint Mass);

/// <summary>
/// The facts about a party member that judging its orders reads, computed once up front.
/// </summary>
public readonly record struct OrderFacts(
    bool OwnedHere,
    int Spoke,
    int ReadyMode,
    int ReadyData,
    bool FollowsHere);
