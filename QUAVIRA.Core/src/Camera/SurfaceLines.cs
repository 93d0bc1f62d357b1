using System;
using QUAVIRA.Core.Collision;
using QUAVIRA.Core.Physics;

namespace QUAVIRA.Core.Camera
{
    /// <summary>
    /// Lines traced against rooms, turning objects, the water surface and the ground.
    /// </summary>
    public sealed class SurfaceLines
    {
        ISurfaceLineLevel level;
        WorldClip clip;


        public SurfaceLines(ISurfaceLineLevel level, WorldClip clip)
        {
            this.level = level;
            this.clip = clip;
        }


        // Water counts as a hit.
        public int WaterHit(Vec3 from, ref Vec3 to, int hull)
        {
            // Room traces stop at water, and crossing the terrain water surface counts as a ground
            // hit.
            return Hit(from, ref to, hull, water: true);
        }


        // Water does not count as a hit.
        public int AirHit(Vec3 from, ref Vec3 to, int hull)
        {
            return Hit(from, ref to, hull, water: false);
        }


        // Answers whether the point is in any liquid, or under the terrain's water.
        public bool IsLiquid(Vec3 at)
        {
            int area = level.AreaAt(at);
            // A point outside every room but inside a room's bounds is still judged by that room.
            if (area == Outdoors) area = level.AreaBoundsAt(at);
            if (area == Outdoors) return level.IsUnderTerrainWater(at);

            int contents = level.LeafContents(area, at);
            // Only the two liquid leaf contents count; every other leaf is dry.
            return contents == InWater || contents == InSecondLiquid;
        }


        // Only water counts; the second liquid does not.
        public bool IsWater(Vec3 at)
        {
            int area = level.AreaAt(at);
            // Unlike IsLiquid, this does not fall back to room bounds.
            return area == Outdoors ? level.IsUnderTerrainWater(at) : level.LeafContents(area, at) == InWater;
        }


        int Hit(Vec3 from, ref Vec3 to, int hull, bool water)
        {
            clip.ClipFlags = 0;

            bool fromIsIndoors = false;
            bool toIsIndoors = false;
            byte blocked = 0;

            // There are walls if there are interiors.
            if (level.HasInteriors)
            {
                int area = level.AreaAt(from);
                fromIsIndoors = area != Outdoors;

                // Looks further for a line that is just stepping inside.
                if (!fromIsIndoors)
                {
                    // A line starting outdoors takes its room from the bounds around its end.
                    area = level.AreaBoundsAt(to);
                    toIsIndoors = area != Outdoors;
                }

                if (fromIsIndoors || toIsIndoors)
                {
                    BspArea room = level.Area(area);
                    Vec3 start = room.ToBsp(from);
                    Vec3 end = room.ToBsp(to);
                    blocked |= Trace(room.Mover, start, end, hull, water ? HullStop.NotOpen : HullStop.Solid, out Vec3? moved);
                    // With no move (a zero-length segment), `to` is kept.
                    to = moved.HasValue ? room.ToWorld(moved.GetValueOrDefault()) : to;
                }

                // Also the turning objects nearby.
                foreach (TurningObject turning in level.TurningNear(to))
                {
                    // Turning objects always stop at solids, even when water counts.
                    blocked |= Trace(turning.Model.Mover, turning.ToModel(from), turning.ToModel(to), TurningObjectHull, HullStop.Solid, out Vec3? moved);
                    to = moved.HasValue ? turning.ToWorld(moved.GetValueOrDefault()) : to;
                }

                // Room and object flags are set first; the terrain part may replace them.
                clip.ClipFlags = blocked;
            }

            // The terrain is only traced when the line starts outdoors.
            if (level.HasTerrain && !fromIsIndoors)
            {
                blocked |= Surface(from, ref to, water);
            }

            // Bits 1 and 2 are the indoors ends here; bits 4 and 8 match StraightLine.
            return (fromIsIndoors ? 1 : 0) | (toIsIndoors ? 2 : 0) | (blocked != 0 ? 4 : 0) | ((blocked & WallFlag) != 0 ? 8 : 0);
        }


        byte Trace(BspMover mover, Vec3 start, Vec3 end, int hull, HullStop stop, out Vec3? moved)
        {
            moved = null;
            if (VectorMath.IsAboutZero(VectorMath.Delta(start, end))) return 0;
            MoveResult result = level.MoveThrough(mover, start, end, hull, stop);
            moved = result.End;
            return (byte)result.Flags;
        }


        // Steps the segment across a water surface before trying the ground beneath it.
        byte Surface(Vec3 from, ref Vec3 to, bool water)
        {
            byte blocked = 0;

            // Offgrid points are nudged back onto the grid.
            int edge = level.Terrain.Width << TileShift;
            // Here an off-map end is only pulled back, not counted as a hit.
            to = new Vec3(OnMap(to.X, edge), to.Y, OnMap(to.Z, level.Terrain.Height << TileShift));

            byte tileWater = level.TileWater(X87.Chop(to.X) >> TileShift, X87.Chop(to.Z) >> TileShift);
            // When the end's tile has no water, the start's tile is used.
            if (tileWater == 0) tileWater = level.TileWater(X87.Chop(from.X) >> TileShift, X87.Chop(from.Z) >> TileShift);

            // Water kinds 7 and above share kind 1's base height.
            int height = level.WaterBase(tileWater >= WaterKinds ? SharedKind : tileWater);
            HullPlane surface = new HullPlane(new Vec3(0f, 1f, 0f), height);

            // A start below the surface only matters when water counts.
            if (water && X87.Above(height, from.Y))
            {
                // Already under the surface: nowhere to go.
                to = new Vec3(X87.LoadStore(from.X), X87.LoadStore(from.Y), X87.LoadStore(from.Z));
                blocked |= UnderSurface;
                clip.ClipFlags = UnderSurface;
            }
            else
            {
                // Stops where it crosses the water surface.
                if (StraightLine.CrossPlane(surface, from, to, out Vec3 crossing))
                {
                    // The line is cut at the surface either way, but only water mode flags it.
                    to = crossing;
                    if (water)
                    {
                        clip.ClipFlags = GroundFlag;
                        blocked |= GroundFlag;
                    }
                }
            }

            // Then the ground beneath.
            if (level.GroundHit(from, ref to))
            {
                blocked |= GroundFlag;
                clip.ClipFlags = GroundFlag;
            }

            return blocked;
        }


        static float OnMap(float value, int edge)
        {
            if (X87.Above(0d, value)) return 0f;
            // An end at or past the edge becomes edge - 1.
            if (!X87.AboveOrEqual(edge, value)) return edge - 1;
            return value;
        }


        const int InWater = -3;
        const int InSecondLiquid = -5;
        const int Outdoors = -1;
        const int TurningObjectHull = 1;
        const int TileShift = 10;
        const int WaterKinds = 7;
        const int SharedKind = 1;
        const byte WallFlag = 1;
        const byte GroundFlag = 2;
        const byte UnderSurface = 8;
    }
}
