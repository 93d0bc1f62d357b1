namespace QUAVIRA.Core.Fight;

/// <summary>
/// HP/SP swing caused by an attack. Attacker, defender and weapon-slot
/// members are carried on the struct alongside the positional values.
/// </summary>
public readonly record struct BlowMessage(BlowLine Line, int Variant, int Amount, bool WeaponBroke)
{
    /// <summary>Owner of the offending weapon / spell.</summary>
    public int Attacker { get; init; }

    /// <summary>Victim whose HP/SP is displayed.</summary>
    public int Defender { get; init; }

    /// <summary>Weapon slot on the attacker.</summary>
    public int WeaponSlot { get; init; }
}
