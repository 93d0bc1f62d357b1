namespace QUAVIRA.Core.PartyMovement;

/// <summary>
/// The world and inventory reads the ammunition pickup reaches through.
/// </summary>
public interface IAmmoSeams
{
    /// <summary>The clock is ramping.</summary>
    bool Ramping { get; }

    /// <summary>The body's item kind.</summary>
    int KindOf(QUAVIRA.Core.Physics.WorldObject body);

    /// <summary>The kind's item data.</summary>
    QUAVIRA.Core.Fight.ItemKind Kind(int kind);

    /// <summary>The member carries an item of the kind.</summary>
    bool Carries(int member, int kind);

    /// <summary>The member takes the tagged object.</summary>
    void Take(int member, uint tag);
}
