/*
 * Holds one party member as shown on screen: a name slice in the party's shared name buffer, live
 * and dead portraits, two current/most bar pairs, role, armour, jewel and life icon values, and
 * two flags.
 */
namespace QUAVIRA.HostApi;

public readonly struct ScreenMember(
    int nameStart,
    int nameLength,
    int portrait,
    int deadPortrait,
    int hitPoints,
    int mostHitPoints,
    int secondBar,
    int mostSecondBar,
    int role,
    int armour,
    int jewel,
    int lifeIcon,
    bool levelUp,
    bool steered)
{
    public int NameStart { get; } = nameStart;
    public int NameLength { get; } = nameLength;
    public int Portrait { get; } = portrait;
    public int DeadPortrait { get; } = deadPortrait;
    public int HitPoints { get; } = hitPoints;
    public int MostHitPoints { get; } = mostHitPoints;
    public int SecondBar { get; } = secondBar;
    public int MostSecondBar { get; } = mostSecondBar;
    public int Role { get; } = role;
    public int Armour { get; } = armour;
    public int Jewel { get; } = jewel;
    public int LifeIcon { get; } = lifeIcon;
    /// <summary>
    /// Both flags are kept as bytes 0 or 1, converted from the bool parameters.
    /// </summary>
    public byte LevelUp { get; } = levelUp ? (byte)1 : (byte)0;
    public byte Steered { get; } = steered ? (byte)1 : (byte)0;
}
