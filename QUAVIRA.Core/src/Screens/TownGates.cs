namespace QUAVIRA.Core.Screens;

/// <summary>Where the party stands on arrival: position and facing.</summary>
public readonly record struct EntryPlace(int X, int Y, int Z, int Direction);

/// <summary>
/// STM_GATESOUT and STM_NOGATEDOOR (Screens-1.md's gates findings; Meah.bas p111-156,
/// PinBall.bas p530-591): where a town's gates let out and where each spoke's entries set the
/// party down.
/// </summary>
public static class TownGates
{
    /// <summary>
    /// The town constants double as gate numbers in Leads.
    /// </summary>
    private const int Valeia = 0, IshadNha = 1, Brimloch = 2, Facing = 0x100;

    /// <summary>NEXT_SITE, NEXT_TOWN_AXIS from a town's gate and spoke. A town without its own
    /// gates keeps the spoke it stands on.</summary>
    public static (int Spoke, int Entry) Leads(int town, int gate, int spoke) => town switch
    {
        Valeia => (Valeia, gate),
        IshadNha => gate is Valeia ? (0, 2) : (3, 1),
        Brimloch => gate is Valeia ? (3, gate) : (11, 1),
        _ => (spoke, gate),
    };

    /// <summary>The entry place for a spoke and entry: spokes 0 and 3 tell their entries apart,
    /// the others have one place each; anything else keeps the place before.</summary>
    public static EntryPlace Place(int spoke, int entry, EntryPlace before) => (spoke, entry) switch
    {
        (0, 0) => new(217600, 0, 83456, Facing),
        (0, 1) => new(185856, 0, 74240, 768),
        (0, 2) => new(10752, 7168, 281600, Facing),
        (3, 0) => new(7954, 3072, 284160, Facing),
        (3, 1) => new(284160, 1090, 10752, 768),
        (1, _) => new(290304, 2080, 152320, Facing),
        // The hatchet's room: NEXT_TOWN_AXIS 2, con.cata10a's start (legend.bas p585-587).
        (2, _) => new(345600, 5160, 307712, 768),
        // The keep (4-6): the ruins, the square and the armoury.
        (4, _) => new(113152, 1024, 110592, 0),
        (5, _) => new(131072, -2816, 128000, Facing),
        (6, _) => new(215808, -15104, 146176, 0),
        // The square.
        (7, _) => new(180736, -2048, 117248, 0),
        // The maze: the widest islet (p112).
        (8, _) => new(109568, 1024, 154112, 0),
        // Ishad Nha (9-10): the square and the armoury.
        (9, _) => new(211456, -2304, 147456, 0),
        (10, _) => new(224256, -5120, 209920, 512),
        // Brimloch's square and exchange.
        (11, _) => new(382976, 1024, 25600, 768),
        (12, _) => new(170496, -5376, 139776, 0),
        _ => before,
    };
}
