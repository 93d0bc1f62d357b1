namespace QUAVIRA.Core.PartyMovement;

/// <summary>
/// What <see cref="PartySteering.WaterBelow"/> finds under a point: nothing, water (the terrain's
/// or a room's), or a room's second liquid.
/// </summary>
public static class Water
{
    public const int Dry = 0;

    /// <summary>The second liquid of a room's bsp.</summary>
    public const int Bsp = 2;
}
