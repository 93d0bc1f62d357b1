using System.Collections.Generic;

namespace QUAVIRA.Core.Fight;

/// <summary>
/// The soundbank indices used by the combat engine.
/// </summary>
public sealed record FightSounds(
    IReadOnlyList<int> Hit,
    IReadOnlyList<int> HitStone,
    IReadOnlyList<int> HitGhost,
    IReadOnlyList<int> HitPunch,
    IReadOnlyList<int> Armor)
{
    /// <summary>
    /// The magic hit sounds.
    /// </summary>
    public IReadOnlyList<int> MagicHit { get; init; } = [];
}
