namespace QUAVIRA.Core.Events;

/// <summary>A box, given by its low and high corners.</summary>
public readonly record struct PlaceBox(Vec3 Low, Vec3 High);

/// <summary>The obelisk deed's places, before they are moved to where the shrine stands.</summary>
public sealed record ObeliskPlaces(
    IReadOnlyList<Vec3> Beams,          // 13
    IReadOnlyList<PlaceBox> Obelisks,   // 10
    PlaceBox Altar,
    PlaceBox Proximity);
