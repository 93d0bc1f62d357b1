namespace QUAVIRA.Core.SpellAnimation;

using QUAVIRA.Core.Collision;

/// <summary>
/// A fixed set of bubbles, each with its place, life, size and drift.
/// </summary>
public sealed class BubbleSet
{
    /// <summary>
    /// Every array is indexed by bubble and sized by Bubbles, 32.
    /// </summary>
    public const int Count = 32;
    public const int Bubbles = 32;

    public int InUse;

    public Vec3[] Places { get; } = new Vec3[Bubbles];
    public int[] Alive { get; } = new int[Bubbles];
    public int[] Life { get; } = new int[Bubbles];
    public int[] Size { get; } = new int[Bubbles];
    public float[] DriftX { get; } = new float[Bubbles];
    public float[] DriftZ { get; } = new float[Bubbles];
}
