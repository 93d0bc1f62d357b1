namespace QUAVIRA.HostApi;

/// <summary>
/// Which layout a scene is showing.
/// </summary>
public enum ScreenKind : byte
{
    /// <summary>
    /// None is zero, so a default-initialized value means no layout.
    /// </summary>
    None = 0,
    /// <summary>The town screen.</summary>
    TownHub = 1,
    MemberSheet = 2,
    /// <summary>The save and load modal.</summary>
    SaveLoad = 3,
    Request = 4,
    Menu = 5,
    Inn = 6,
    Creation = 7,
    Building = 8,
    Front = 9,
    Options = 10,
    Graveyard = 11,
}
