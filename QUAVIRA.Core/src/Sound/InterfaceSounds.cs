namespace QUAVIRA.Core.Sound;

/// <summary>
/// Holds fixed sound numbers for interface feedback and buildings as int constants, matching the
/// int sound parameters of seams such as ITrapScreenSeams.Sound. The interface values run 22 to 26
/// and 42 to 44, and the building values 666 to 673.
/// </summary>
public static class InterfaceSounds
{
    public const int Refuse = 22;
    public const int Click = 23;
    public const int Done = 24;
    public const int Ready = 25;
    public const int Page = 26;
    public const int NextMember = 42;
    public const int SelectMember = 43;
    public const int LearnSpell = 44;
    public const int Smithy = 666;
    public const int MagicShop = 667;
    public const int Temple = 668;
    public const int Tavern = 669;
    public const int TownHall = 670;
    public const int Dojo = 671;
    public const int PawnShop = 672;
    public const int Shipyard = 673;
}
