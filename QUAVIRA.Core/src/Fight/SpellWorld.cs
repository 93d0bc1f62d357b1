namespace QUAVIRA.Core.Fight;

/// <summary>
/// The game state the spells read and write beyond the creatures (GKfightstuff): the portal set
/// (a placed portal and its base on each of the 16 levels, and each member's home and home-return
/// flag), the level the party is on, the members' home towns and the maximum hit points their
/// records keep, the safe mode, and the town and game state a call home switches to.
/// </summary>
public sealed class SpellWorld
{
    /// <summary>One portal per level (spoke).</summary>
    public const int Levels = 16;

    /// <summary>One home per party member.</summary>
    public const int Members = 6;

    /// <summary>Nonzero where a portal has been placed, by level.</summary>
    public int[] PortalFlag { get; } = new int[Levels];

    /// <summary>Where each level's portal stands.</summary>
    public Vec3[] PortalBase { get; } = new Vec3[Levels];

    /// <summary>Nonzero for a member called home, who returns to <see cref="PortalHome"/>.</summary>
    public int[] PortalHomeReturn { get; } = new int[Members];

    /// <summary>Where each member called home stood.</summary>
    public Vec3[] PortalHome { get; } = new Vec3[Members];

    /// <summary>Each member's home town.</summary>
    public int[] MemberHomeTown { get; } = new int[Members];

    /// <summary>Each member's maximum hit points as the member record keeps them.</summary>
    public int[] MemberMaxHitPoints { get; } = new int[Members];

    /// <summary>The level (spoke) the party is on, which picks the portal.</summary>
    public int Spoke { get; set; }

    /// <summary>The options' safe mode: above 2, party members spare each other.</summary>
    public int SafeMode { get; set; }

    /// <summary>The town a call home goes to.</summary>
    public int TownNumber { get; set; }

    /// <summary>The game state to switch to; 14 is the go-home state.</summary>
    public int GameState { get; set; }
}
