namespace QUAVIRA.Content.Bsp
{
    /// <summary>A 16-bit axis-aligned box.</summary>
    public readonly record struct BspBox16(short MinX, short MinY, short MinZ, short MaxX, short MaxY, short MaxZ);

    /// <summary>A plane: normal, distance and axis type.</summary>
    public sealed record BspPlane(
        System.Numerics.Vector3 Normal,
        float Distance,
        int AxisType);
}
