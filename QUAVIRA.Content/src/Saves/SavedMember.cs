using System.Collections.Generic;
using QUAVIRA.Core;

namespace QUAVIRA.Content.Saves;

/// <summary>
/// One member (character), decoded.
/// </summary>
public sealed record SavedMember(
    int Slot,
    SavedCharacter Character,
    Vec3 Position,
    Vec3 Angles,
    int AiFlags,
    bool Visible,
    Vec3 WalkGoal,
    Vec3 LastStep,
    float Height,
    int Target,
    short Riding,
    short Mount,
    ushort MoveFlags,
    byte PhysicsState,
    float FallTime,
    Vec3 ImpulseDirection,
    float ImpulseSpeed,
    bool HasTurningObject)
{
    public SavedFightSheet? Sheet { get; init; }

    /// <summary>
    /// Attached item slot indexes, carried as raw values.
    /// </summary>
    public IReadOnlyList<short>? AttachedItems { get; init; }

    /// <summary>Man body (preserved opaquely).</summary>
    public SavedManRecord? Man { get; init; }

    /// <summary>Mount record (preserved opaquely).</summary>
    public byte[]? MountRecord { get; init; }

    public int ThrownWord { get; init; }
    public int WalkDistance { get; init; }
    /// <summary>
    /// Defaults to -1 rather than 0 when an initializer leaves it unset.
    /// </summary>
    public int LockedTarget { get; init; } = -1;
    public int TargetFlag { get; init; }
    public int CurrentSpell { get; init; }
    public int CurrentItem { get; init; }
    /// <summary>
    /// Mana and MaxMana default to empty lists rather than null, unlike the nullable Sheet and
    /// AttachedItems, so they can be enumerated without a null check.
    /// </summary>
    public IReadOnlyList<short> Mana { get; init; } = System.Array.Empty<short>();
    public IReadOnlyList<short> MaxMana { get; init; } = System.Array.Empty<short>();
    public byte Damagers { get; init; }
    /// <summary>
    /// Defaults to five entries, each -1, when an initializer leaves it unset.
    /// </summary>
    public IReadOnlyList<int> SpellMemory { get; init; } = [-1, -1, -1, -1, -1];
    public int VampireBoon { get; init; }
    public int SpecialOperation { get; init; }

    /// <summary>
    /// Full raw record, carried through round-trip so editors can
    /// preserve and re-emit fields that have no named accessor.
    /// </summary>
    public IReadOnlyList<byte> Record { get; init; } = System.Array.Empty<byte>();
}
