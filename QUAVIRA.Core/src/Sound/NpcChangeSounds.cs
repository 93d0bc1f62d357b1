namespace QUAVIRA.Core.Sound;

/// <summary>
/// The sound cue played when a party member's stat changes.
/// </summary>
public static class NpcChangeSounds
{
    public const int None = -1;

    private const int HitPointsUp = 10;
    private const int HitPointsDown = 62;
    private const int SheetChange = 61;
    private const int Poisoned = 59;
    private const int HitPoints = 1;
    /// <summary>
    /// Kinds and cues are separate numberings: Poison shares 10 with HitPointsUp by chance.
    /// </summary>
    private const int Poison = 10;

    /// <summary>
    /// For a stat kind and value: hit points by the value's sign — exactly
    /// zero plays nothing — poison its fixed cue, the other sheet stats the
    /// change's; any other kind has no cue.
    /// </summary>
    public static int Of(int kind, int value) => kind switch
    {
        HitPoints => value > 0 ? HitPointsUp : value < 0 ? HitPointsDown : None,
        Poison => Poisoned,
        >= 2 and <= 9 => SheetChange,
        _ => None,
    };
}
