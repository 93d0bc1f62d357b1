using System;
using QUAVIRA.Core.Collision;
using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.Physics;
using QUAVIRA.Core.World;

namespace QUAVIRA.Core.Encounters;

/// <summary>
/// Whether a spot will take a creature: open ground out of doors, the right interior, the
/// turning objects, and nothing standing in the way in the nine cells around it.
/// </summary>
public static class ObjectSpace
{
    private const byte ItemFlag = 0x40;
    private const byte CreatureFlag = 0x20;
    private const float LeastRadius = 1;
    private const float HeightScale = 2;
    private const double AboveReach = 2048;
    private const double BelowReach = 32;

    /// <param name="interior">
    /// The interior the moving one stands in; 0 out of doors. A spot inside an area clears only
    /// in that area's own interior and on a space open for its walk.
    /// </param>
    public static bool IsFree(
        Vec3 at,
        float margin,
        int interior,
        ObjectGrid grid,
        CreatureTable creatures,
        IObjectSpaceSeams seams)
    {
        // Out of doors, the tile under the spot must be open ground before anything else is
        // checked.
        if (interior == 0 && !OnOpenGround(at, seams))
        {
            return false;
        }

        int area = seams.Areas.AreaAt(at);
        if (area != -1)
        {
            int theirs = seams.Interior(area);
            if (interior != theirs || !seams.OpenInInterior(interior, at))
            {
                return false;
            }
        }
        else
        {
            // Outside every area, only a mover out of doors can stand.
            if (interior != 0)
            {
                return false;
            }

            int bounds = seams.Areas.AreaBoundsAt(at);
            if (bounds != -1)
            {
                int theirs = seams.Interior(bounds);
                if (theirs == 0)
                {
                    // Inside the bounds of an area with no interior, the spot is free at once, and
                    // neither the turning objects nor the objects around it are checked.
                    return true;
                }

                if (!seams.OpenInInterior(theirs, at))
                {
                    return false;
                }
            }
        }

        if (!seams.TurningObjectsAllow(at))
        {
            return false;
        }

        return !ObjectInTheWay(at, margin, grid, creatures, seams);
    }

    /// <summary>
    /// Whether the terrain tile under the spot lies inside the terrain, is of type 0 and has its
    /// water byte set.
    /// </summary>
    private static bool OnOpenGround(Vec3 at, IObjectSpaceSeams seams)
    {
        // Tiles are 1024 units on a side, so x 2500 falls in tile column 2.
        int x = X87.Chop(at.X) / 1024;
        int z = X87.Chop(at.Z) / 1024;
        (int width, int depth) = seams.TerrainTiles;
        if (x < 0 || x >= width || z < 0 || z >= depth)
        {
            return false;
        }

        (byte type, byte water) = seams.Tile(x, z);
        return type == 0 && water != 0;
    }

    /// <summary>
    /// Whether anything in the nine cells around the spot's own cell blocks it.
    /// </summary>
    private static bool ObjectInTheWay(
        Vec3 at,
        float margin,
        ObjectGrid grid,
        CreatureTable creatures,
        IObjectSpaceSeams seams)
    {
        (int x, int z) = ObjectGrid.CellOf(at);
        for (int nz = z - 1; nz <= z + 1; nz++)
        {
            // The unsigned cast turns a negative cell into a large one, so one test covers both
            // edges of the 96-cell grid.
            if ((uint)nz >= 96)
            {
                continue;
            }

            for (int nx = x - 1; nx <= x + 1; nx++)
            {
                if ((uint)nx >= 96)
                {
                    continue;
                }

                for (WorldObject? o = grid.Head(nx, nz); o != null; o = o.GridNext)
                {
                    if (Blocks(o, at, margin, creatures, seams))
                    {
                        return true;
                    }
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Whether the object stands within reach of the spot, sideways and in height.
    /// </summary>
    private static bool Blocks(
        WorldObject o,
        Vec3 at,
        float margin,
        CreatureTable creatures,
        IObjectSpaceSeams seams)
    {
        if ((o.ObjectFlags & ItemFlag) != 0)
        {
            return false;
        }

        // Objects with less than one unit of radius never block, and a NaN radius counts as small
        // only when its sign bit is set.
        if (float.IsNaN(o.ModelRadius) ? float.IsNegative(o.ModelRadius) : o.ModelRadius < LeastRadius)
        {
            return false;
        }

        if ((o.ObjectFlags & CreatureFlag) != 0)
        {
            Physics.Creature body = creatures[new ObjectRef(o.ObjectTag).Index];
            // Creatures not in use, or with a death state of 3 or more, never block.
            if (body.InUse == 0 || body.DeathState >= 3)
            {
                return false;
            }
        }

        // Reach is measured flat at the object's height: margin 544 and radius 40.5 give 584, and
        // the object blocks only when closer than that.
        int requiredHorizontal = X87.Chop((double)margin + o.ModelRadius);
        Vec3 under = at with { Y = o.CollisionBase.Y };
        Vec3 across = VectorMath.Delta(under, o.CollisionBase);
        float distance = (float)X87.Sqrt(VectorMath.Dot(across, across));
        if (requiredHorizontal <= distance)
        {
            return false;
        }

        // In height the object blocks when the spot lies below its top plus twice its lift plus
        // 32, and less than 2048 under its top. With top 100 and lift 0 that is y strictly between
        // -1948 and 132.
        int lift = X87.Chop((double)o.ModelLift * HeightScale);
        double top = seams.DrawnHeight(o);
        double y = at.Y;
        if (top >= y + AboveReach)
        {
            return false;
        }

        return lift + top + BelowReach > y;
    }
}
