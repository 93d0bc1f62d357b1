/*
 * Keeps world objects in a 96 by 96 grid of cells, each cell holding a doubly linked chain through
 * GridPrevious and GridNext whose head sits in a flat array. Add and Remove both find the cell
 * from a position with CellOf, so an object must be removed with a position in the same cell it
 * was added with.
 */
using QUAVIRA.Core.Physics;

namespace QUAVIRA.Core.World;

/// <summary>
/// The 96 x 96 object grid: one chain of objects per cell, new objects inserted at
/// the head.
/// </summary>
public sealed class ObjectGrid
{
    public const int Size = 96;

    private readonly WorldObject[] _heads = new WorldObject[Size * Size];

    /// <summary>Cell edge length in world units.</summary>
    private const float CellSize = 64f * 8192f / 64f;

    public void Clear() => Array.Clear(_heads);

    /// <summary>Truncated cell index, failing on positions outside the grid.</summary>
    public static (int X, int Z) CellOf(Vec3 position)
    {
        // Cells are 8192 units wide: X = 20000 gives 2.44, chopped to cell 2. Chopping goes toward
        // zero, so positions between -8192 and 0 land in cell 0 rather than failing the bound
        // check.
        var x = X87.Chop(position.X / CellSize);
        var z = X87.Chop(position.Z / CellSize);
        if (x is < 0 or >= Size || z is < 0 or >= Size)
        {
            throw new InvalidOperationException($"DEEP6: OLISTXZ() BOUND ERROR! at {position}");
        }

        return (x, z);
    }

    public WorldObject? Head(int x, int z)
    {
        if (x is < 0 or >= Size || z is < 0 or >= Size)
        {
            throw new InvalidOperationException("DEEP6: OLISTHEADXZ() BOUND ERROR!");
        }

        // Cells are stored x-major: cell (2, 5) sits at 2 * 96 + 5 = 197.
        return _heads[(x * Size) + z];
    }

    public void SetHead(int x, int z, WorldObject? head) => _heads[(x * Size) + z] = head;

    public void Add(WorldObject o, Vec3 position)
    {
        var (x, z) = CellOf(position);
        var head = _heads[(x * Size) + z];
        o.GridPrevious = null;
        o.GridNext = head;
        if (head is not null) head.GridPrevious = o;

        _heads[(x * Size) + z] = o;
    }

    public void Remove(WorldObject o, Vec3 position)
    {
        var (x, z) = CellOf(position);
        // When the object heads its cell's chain, its successor becomes the new head before the
        // links are spliced.
        if (ReferenceEquals(_heads[(x * Size) + z], o)) _heads[(x * Size) + z] = o.GridNext;
        if (o.GridPrevious is not null) o.GridPrevious.GridNext = o.GridNext;
        if (o.GridNext is not null) o.GridNext.GridPrevious = o.GridPrevious;

        o.GridPrevious = null;
        o.GridNext = null;
    }
}
