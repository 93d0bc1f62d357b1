/*
 * Moves a creature from the map area it stands in into another area. Translate resets the
 * creature's path state, takes it out of the grid and shifts its position by the difference
 * between the two area origins. It then widens a search for open space around that point, and
 * re-enters the grid and syncs collision, mount, sky and notification through the seams. The
 * static FindValidSpace tries the 27 per-axis combinations of 0, +1 and -1, scaled by one radius,
 * in a fixed order and stops at the first open point.
 */
using System;
using QUAVIRA.Core.Physics;

namespace QUAVIRA.Core.Events;

// The side door of the map changers (BSP_GOOEY1/3 and level one's BOUND).
/// <summary>The seams of BspTranslation.cs.</summary>
public sealed class BspTranslation : IBspEntrance
{
    private readonly EventWorld _w;
    private readonly IBspTranslationSeams _seams;

    public BspTranslation(EventWorld w, IBspTranslationSeams seams)
    {
        _w = w;
        _seams = seams;
    }

    private const float FirstRadius = 16f;
    private const float DoublingEnds = 128f;
    private const double RadiusStep = 128.0;
    private const float LastRadius = 1024f;
    private const short NotRiding = -1;
    // Every combination of the three steps is tried: Z runs outermost, then X, then Y.
    private static ReadOnlySpan<float> Steps => [0f, 1f, -1f];

    /// <summary>BspTranslation.c 30-171.</summary>
    public void Translate(int who, int bsp, int navFrom, int navTo)
    {
        if (who < 0)
        {
            return;
        }
        Creature t = _w.Creatures[who];
        // A slot not in use, or a creature whose Riding is anything but -1, is left where it is.
        if (t.InUse == 0 || t.Riding != NotRiding)
        {
            return;
        }
        int area = _seams.Areas.AreaAt(t.Position);
        // -1 means no area was found at the position; a creature already in the target area needs
        // no move.
        if (area == -1 || area == bsp)
        {
            return;
        }
        // Not Reset(): leaving moves nothing on the path and keeps the cache (36-43).
        short[] state = t.PathState;
        state[0] = (short)navFrom;
        // When navTo is zero the old state[4] is reused, so this must run before the next line
        // clears state[4].
        state[1] = navTo != 0 ? (short)navTo : state[4];
        state[2] = 0; state[3] = 0; state[4] = 0;
        t.PathCost = 0;
        t.PathWait = 0;
        state[5] = 0;
        _seams.LeaveGrid(who);
        Vec3 from = _seams.Origin(area);
        Vec3 to = _seams.Origin(bsp);
        Vec3 position = t.Position;
        // Rebases the point between areas: a position of (100,0,0) with a from-origin of (50,0,0)
        // and a to-origin of (1000,0,0) ends at (1050,0,0).
        position = new Vec3(position.X - from.X, position.Y - from.Y, position.Z - from.Z);
        position = new Vec3(position.X + to.X, position.Y + to.Y, position.Z + to.Z);
        float radius = FirstRadius;
        Vec3 offset;
        bool found;
        do
        {
            // The radius grows before each try, so 16 itself is never searched: the tries are 32,
            // 64, 128, then 256, 384 and on up to 1024, ten in all.
            radius = radius >= DoublingEnds ? (float)(radius + RadiusStep) : radius * 2;
            found = _seams.FindValidSpace(bsp, position, (int)radius, out offset);
        } while (!found && radius < LastRadius);
        // If none of the radii finds open space, the creature stays at the rebased point with no
        // shift.
        if (found)
        {
            position = new Vec3(position.X + offset.X, position.Y + offset.Y, position.Z + offset.Z);
        }
        t.Position = position;
        _seams.EnterGrid(who);
        _seams.PlaceCollisionBase(who);
        _seams.SyncCreatureObject(who);
        if (t.Mount != -1)
        {
            _seams.Mount(who);
        }
        if (who == _w.CameraMan)
        {
            _seams.ResetSky();
        }
        _seams.TellTranslate(who);
    }

    /// <summary>The search of BspTranslation.c 80-107, over injected openness so the
    /// order of the tries is testable without a level.</summary>
    public static bool FindValidSpace(Vec3 point, int radius, out Vec3 offset,
        Func<Vec3, bool> isOpen)
    {
        ReadOnlySpan<float> steps = Steps;
        foreach (float ez in steps)
        {
            foreach (float ex in steps)
            {
                foreach (float ey in steps)
                {
                    // The first try has all three steps at zero, so the point itself is tested
                    // before any shifted one; next come (0,r,0) and (0,-r,0), then (r,0,0).
                    offset = new Vec3(radius * ex, radius * ey, radius * ez);
                    if (isOpen(new Vec3(point.X + offset.X, point.Y + offset.Y, point.Z + offset.Z)))
                    {
                        return true;
                    }
                }
            }
        }
        // On failure offset holds the last combination tried; Translate ignores the offset when
        // the result is false.
        offset = new Vec3(radius * -1f, radius * -1f, radius * -1f);
        return false;
    }
}
