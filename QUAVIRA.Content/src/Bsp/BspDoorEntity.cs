namespace QUAVIRA.Content.Bsp
{
    /// <summary>A func_door brush entity (the d6 convention).</summary>
    public sealed record BspDoorEntity(
        int ModelIndex,          // brush model index (the "*n" in Entities)
        BspDoorKind Kind,
        int Axis,
        float MaxMove,
        int RotX,
        int RotY,
        int RotZ,
        int Flags,
        int EntityId,
        string Name);
}
