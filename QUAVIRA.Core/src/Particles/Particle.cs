namespace QUAVIRA.Core.Particles;

/// <summary>A single particle.</summary>
public sealed class Particle
{
    /// <summary>0 fade-in, 1 hold, 2 fade-out.</summary>
    public int Stage { get; set; }
    public float StageTime { get; set; }
    public float Speed { get; set; }
    public float Size { get; set; }
    public Vec3 Position { get; set; }
    /// <summary>Up to three floats: drift velocity, or turning offset/radius/angle overlaid on X,Y,Z.</summary>
    public Vec3 Direction { get; set; }
    public float Age { get; set; }
    public int Opacity { get; set; }
    public int Frame { get; set; }
    public int Texture { get; set; }
    public float Swing { get; set; }
    /// <summary>
    /// Previous and Next are indices into ParticlePool.Items, with -1 meaning none. The same two
    /// links serve whichever list the slot is on, free or live.
    /// </summary>
    public int Previous { get; set; } = -1;
    public int Next { get; set; } = -1;

    /// <summary>
    /// Offset, Radius and Angle overwrite components of Direction. A turning particle therefore
    /// cannot also keep a drift velocity there.
    /// </summary>
    public float Offset { get => Direction.X; set => Direction = Direction with { X = value }; }
    public float Radius { get => Direction.Y; set => Direction = Direction with { Y = value }; }
    public float Angle { get => Direction.Z; set => Direction = Direction with { Z = value }; }
}

/// <summary>
/// Fixed pool with doubly-linked live list. Give splices the
/// live node at <c>at</c> out (its neighbours link together, the node re-links at the head
/// of the free list); Take pops the head of the free list.
/// </summary>
public sealed class ParticlePool
{
    public ParticlePool(int size)
    {
        Items = new Particle[size];
        for (var i = 0; i < size; i++)
        {
            // The free list starts at the top index and runs down. For size 3, Free is 2, then 1,
            // then 0, whose Next is -1. Size 0 leaves Free at -1, so Take fails at once.
            Items[i] = new Particle { Next = i - 1, Previous = i + 1 < size ? i + 1 : -1 };
        }

        Free = size - 1;
    }

    public Particle[] Items { get; }

    /// <summary>Head of the free list, or -1.</summary>
    public int Free { get; set; }

    /// <summary>Pop a free slot; -1 when exhausted.</summary>
    public int Take()
    {
        var i = Free;
        if (i == -1)
        {
            return -1;
        }

        var p = Items[i];
        if (p.Previous != -1)
        {
            Items[p.Previous].Next = p.Next;
        }

        if (p.Next != -1)
        {
            Items[p.Next].Previous = p.Previous;
        }

        Free = p.Next;
        // The slot gets a fresh Particle with both links at -1. Any reference to the old object no
        // longer reaches the pool, and the caller links the new one into its live list.
        Items[i] = new Particle();
        return i;
    }

    /// <summary>
    /// Splice a live node out and push it onto the free list. Returns the node's former
    /// Next (the caller's loop successor).
    /// </summary>
    public int Give(int at, ref int first)
    {
        var p = Items[at];
        var after = p.Next;
        if (p.Previous != -1)
        {
            Items[p.Previous].Next = after;
        }

        if (after != -1)
        {
            Items[after].Previous = p.Previous;
        }

        if (at == first)
        {
            // This must run before p.Next is repointed below. Items[first] is p here, and its Next
            // still equals after.
            first = Items[first].Next;
        }

        p.Previous = -1;
        p.Next = Free;
        if (Free != -1)
        {
            Items[Free].Previous = at;
        }

        Free = at;
        return after;
    }
}
