using QUAVIRA.Core.PartyMovement;

namespace QUAVIRA.Core.Fight;

/// <summary>
/// The persistent kill book — the hero's bookkeeping
/// across the battle. The capacities are the save format's fixed sizes.
/// </summary>
public sealed class KillBook
{
    /// <summary>
    /// NpcStatus is indexed by Creature.Species in Damage.Dies, so a species must stay below this
    /// count.
    /// </summary>
    public const int NpcStatusCount = 160;
    public const int MountCount = 16;

    private readonly PartyMotion _motion;

    public KillBook(PartyMotion motion)
    {
        _motion = motion;
        // The six-entry arrays hold one slot per party member, 0..5, the same numbers as the first
        // six creature slots.
        ExperienceOwed = new int[6];
        NpcStatus      = new short[NpcStatusCount];
        ReplyOpen      = new short[6];
        ReplyFrom      = new short[6];
        MountHeld      = new byte[MountCount];
        PlayerReview   = new int[6];
    }

    /// <summary>The experience owed to each member.</summary>
    public int[] ExperienceOwed { get; }

    /// <summary>The panel refresh, handed to the motion so the two
    /// always name the same flags.</summary>
    public bool[] PanelStale => _motion.PanelDirty;

    /// <summary>The status of each friendly creature.</summary>
    public short[] NpcStatus { get; }

    /// <summary>The resource the adapter kept for ours.</summary>
    public int[] Latched => _motion.LatchedProp;

    /// <summary>Whether the fight is shared with another machine.</summary>
    public bool MultiPlayer { get; set; }

    /// <summary>Whether this machine is the host of a shared fight.</summary>
    public bool Controller { get; set; }

    /// <summary>The serial of this machine's own players, -1 when unknown.</summary>
    public int LocalPlayer { get; set; }

    /// <summary>The reply method still asking, per member.</summary>
    public short[] ReplyOpen { get; }

    /// <summary>The creature the open question waits on.</summary>
    public short[] ReplyFrom { get; }

    /// <summary>The creatures currently ridden.</summary>
    public byte[] MountHeld { get; }

    /// <summary>Whether a player gave the reply.</summary>
    public int[] PlayerReview { get; }
}
