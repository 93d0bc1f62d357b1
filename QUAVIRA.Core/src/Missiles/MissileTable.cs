namespace QUAVIRA.Core.Missiles;

/// <summary>
/// The fixed pool of thirty-two missiles.
/// </summary>
public sealed class MissileTable
{
    /// <summary>Capacity of the pool.</summary>
    public const int Capacity = 32;

    /// <summary>
    /// The missile pool.
    /// </summary>
    public Missile[] Slots { get; } = [.. Enumerable.Range(0, Capacity).Select(_ => new Missile())];

    /// <summary>
    /// Clears the pool.
    /// </summary>
    public void Clear()
    {
        // Only Active is cleared. Every other field keeps its old value until a launch writes it.
        foreach (Missile slot in Slots)
        {
            slot.Active = false;
        }
    }
}
