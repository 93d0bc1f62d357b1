namespace QUAVIRA.Core.Events;

/// <summary>
/// Decode keys captured from the BSP header.
/// </summary>
public sealed record BspEntityKeys(int? Model, int? Type, int? Axis, float? MaxMove,
    int? EntityId, int? Flags, float? RotX, float? RotY, float? RotZ);
