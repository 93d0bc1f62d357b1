using System;
using QUAVIRA.Core.Collision;
using QUAVIRA.Core.Physics;

namespace QUAVIRA.Core.Camera
{
    /// <summary>
    /// Straight-line search against the bsp and against the terrain skin - used by the camera to stay off the walls.
    /// </summary>
    public sealed class StraightLine
    {
        // A point was touched inside a room.
        public const int TouchedInterior = 0x1;
        // The line reached the ground.
        public const int HasGroundPart = 0x2;
        // Something was hit along the line.
        public const int Blocked = 0x4;
        // What was hit was a wall.
        public const int BlockedByWall = 0x8;


        IStraightLineLevel level;
        WorldClip clip;


        public StraightLine(IStraightLineLevel level, WorldClip clip)
        {
            this.level = level;
            this.clip = clip;
        }


        /// <summary>
        /// Traces from `from` towards `to` and, when something is hit, moves `to` back to where the
        /// line stopped. It returns the public bit flags above.
        /// </summary>
        public int Hit(Vec3 from, ref Vec3 to, bool slides, int hull, SlideRules rules)
        {
            // Cleared first, so a line that hits nothing leaves zero clip flags.
            clip.ClipFlags = 0;
            Line line = new Line { Slides = slides, Hull = hull, Rules = rules, Start = from, End = to };

            int areaFrom = level.AreaAt(line.Start);
            int areaTo = level.AreaAt(line.End);
            // Plan fails only when the ends lie in two different rooms. Then nothing is traced,
            // `to` is left as given, and 0 is returned.
            if (!Plan(ref line, areaFrom, areaTo)) return 0;

            // If the near end is outside, start with the ground.
            if (line.GroundFirst)
            {
                // The line starts outdoors, so the ground stretch up to the room's bounds is
                // traced before the room itself.
                GroundPart(ref line);
                if (!line.Stopped) InteriorPart(ref line);
            }
            else
            {
                // Inside a room trace the mesh; so does a line heading outside.
                if (line.InInterior || line.GroundToo) InteriorPart(ref line);

                // The part of the line out in the open is traced against the ground.
                if (!line.Stopped && (!line.InInterior || line.GroundToo)) GroundPart(ref line);
            }

            to = line.End;
            // Blocked is set by any mover or ground flag. BlockedByWall is set only by the mover's
            // wall bit (1).
            return (line.InInterior ? TouchedInterior : 0) | (line.GroundToo ? HasGroundPart : 0) | (line.Flags != 0 ? Blocked : 0) | ((line.Flags & WallFlag) != 0 ? BlockedByWall : 0);
        }


        // Works out whether the line is in the building, outside, or some of both.
        bool Plan(ref Line line, int areaFrom, int areaTo)
        {
            // This stays true unless both ends are outdoors.
            line.InInterior = true;

            // All of it out in the open.
            if (areaFrom == Outdoors && areaTo == Outdoors)
            {
                line.GroundStart = line.Start;
                line.GroundEnd = line.End;
                line.InInterior = false;
                return true;
            }

            // It starts out and ends in a room - so part of it is out in the open.
            if (areaFrom == Outdoors)
            {
                // This is the point where the line enters the room's bounds. The ground stretch
                // ends there and the room stretch begins there.
                Vec3 crossing = level.ClipToBounds(areaTo, line.End, line.Start);
                line.GroundStart = line.Start;
                line.GroundEnd = crossing;
                // Start is overwritten only after GroundStart has saved it.
                line.Start = crossing;
                line.Area = areaTo;
                line.GroundFirst = true;
                line.GroundToo = true;
                return true;
            }

            // It starts in a room and ends out in the open.
            line.Area = areaFrom;
            if (areaTo == Outdoors)
            {
                Vec3 crossing = level.ClipToBounds(areaFrom, line.Start, line.End);
                line.GroundEnd = line.End;
                line.GroundStart = crossing;
                // End is cut to the bounds so the room trace stays inside. GroundEnd keeps the
                // real end.
                line.End = crossing;
                line.GroundToo = true;
                return true;
            }

            // From one room into another is not traced.
            return areaTo == areaFrom;
        }


        // Traces the part of the line that lies in the room.
        void InteriorPart(ref Line line)
        {
            BspArea area = level.Area(line.Area);
            // Both ends are taken into the room's bsp frame, and a hit is taken back with ToWorld.
            Vec3 from = area.ToBsp(line.Start);
            Vec3 to = area.ToBsp(line.End);

            // A zero-length segment never reaches the mover. Trace reports only the flags set by
            // this trace.
            if (!VectorMath.IsAboutZero(VectorMath.Delta(from, to)) && Trace(ref line, area.Mover, from, ref to, line.Hull))
            {
                line.End = area.ToWorld(to);
                Stop(ref line);
            }

            // Turning objects are tried even after the room stopped the line.
            PassTurning(ref line, line.Start, line.End);
        }


        // Traces the part that is out in the open against the ground.
        void GroundPart(ref Line line)
        {
            Vec3 to = line.GroundEnd;
            if (GroundHit(level.Terrain, line.GroundStart, ref to, clip))
            {
                line.End = to;
                line.Flags |= GroundFlag;
                line.Stopped = true;
                // A ground hit replaces the clip flags with the ground bit alone.
                clip.ClipFlags = GroundFlag;
            }
            else
            {
                // When the ground goes first, End already holds the room's end, so the ground
                // result must not overwrite it.
                if (!line.GroundFirst) line.End = to;
            }

            line.GroundEnd = to;
            PassTurning(ref line, line.GroundStart, line.GroundEnd);
        }


        // Pulls what the line did to a turning object, in its own frame, back into the level frame.
        void PassTurning(ref Line line, Vec3 start, Vec3 end)
        {
            // Objects are gathered around the current end, which is the stop point after a hit.
            foreach (TurningObject turning in level.TurningNear(line.End))
            {
                Vec3 from = turning.ToModel(start);
                Vec3 to = turning.ToModel(end);
                if (VectorMath.IsAboutZero(VectorMath.Delta(from, to))) continue;

                if (Trace(ref line, turning.Model.Mover, from, ref to, TurningObjectHull))
                {
                    line.End = turning.ToWorld(to);
                    Stop(ref line);
                }
            }
        }


        /// <summary>
        /// Stopped makes later parts skip. The clip gets every flag gathered so far.
        /// </summary>
        void Stop(ref Line line)
        {
            line.Stopped = true;
            clip.ClipFlags = line.Flags;
        }


        bool Trace(ref Line line, BspMover mover, Vec3 start, ref Vec3 end, int hull)
        {
            byte hit;
            if (line.Slides)
            {
                SlideResult slide = clip.SlideIn(mover, start, end, line.Rules, hull);
                // Flags are OR'd, so they add up across the room, object and ground parts.
                hit = (byte)slide.Flags;
                line.Flags |= hit;
                end = slide.To;
            }
            else
            {
                MoveResult move = clip.MoveIn(mover, start, end, hull, HullStop.Solid);
                hit = (byte)move.Flags;
                line.Flags |= hit;
                end = move.End;
            }
            return hit != 0;
        }


        // Steps the segment across the triangle planes. Returns whether it met one. Keeps the nearest crossing.
        internal static bool GroundHit(TerrainTiles terrain, Vec3 from, ref Vec3 to, WorldClip clip = null)
        {
            // Each tile is 1 << 10 = 1024 units wide, so Width 64 gives an edge of 65536.
            int edge = terrain.Width << TilesShift;
            bool fused = false;
            to = new Vec3(KeepOnMap(to.X, edge, ref fused), to.Y, KeepOnMap(to.Z, terrain.Height << TilesShift, ref fused));
            // An end off the map counts as a hit at the kept point, with no plane search.
            if (fused) return true;

            (int firstX, int lastX) = Ordered(X87.Chop(from.X) >> TilesShift, X87.Chop(to.X) >> TilesShift);
            (int firstZ, int lastZ) = Ordered(X87.Chop(from.Z) >> TilesShift, X87.Chop(to.Z) >> TilesShift);

            float best = FarthestCrossing;
            Vec3 bestAt = to;
            bool found = false;

            // Every tile in the rectangle spanned by both ends is tried, two planes each. Tiles
            // (3,5) to (6,4) give 8 tiles and 16 planes.
            for (int tileZ = firstZ; tileZ <= lastZ; tileZ++)
                for (int tileX = firstX; tileX <= lastX; tileX++)
                    for (int triangle = 0; triangle < PlanesPerTile; triangle++)
                    {
                        HullPlane plane = GroundPlane(terrain, tileX, tileZ, triangle);
                        // Planes the start point is already behind are skipped.
                        if (X87.Above(0d, VectorMath.PlaneSide(from, plane))) continue;
                        if (!CrossPlane(plane, from, to, out Vec3 crossingCandidate)) continue;
                        // The crossing must fall in this tile and on this triangle's half.
                        if (!CrossesTriangle(crossingCandidate, tileX, tileZ, triangle)) continue;

                        double distance = VectorMath.Magnitude(VectorMath.Delta(from, crossingCandidate));
                        // Only a strictly nearer crossing replaces the one kept, so a tie keeps
                        // the first.
                        if (!X87.Below(distance, best)) continue;
                        // Each nearer plane is reported, so the last one reported is the nearest.
                        clip?.Met(plane.Normal);
                        best = (float)distance;
                        bestAt = crossingCandidate;
                        found = true;
                    }

            // With no crossing, `to` stays as the map-kept end.
            to = bestAt;
            return found;
        }


        // Searches use floats, so near the map edge an endpoint can land just beyond it.
        static float KeepOnMap(float value, int edge, ref bool offMap)
        {
            if (X87.Above(0d, value)) { offMap = true; return 0f; }
            if (X87.Above(edge, value)) return value;
            offMap = true;
            // An end at or past the edge is pulled to edge - 1, for example 65535.
            return edge - 1;
        }


        static (int, int) Ordered(int a, int b)
        {
            return b >= a ? (a, b) : (b, a);
        }


        static HullPlane GroundPlane(TerrainTiles terrain, int x, int z, int triangle)
        {
            // Each tile holds 10 floats, 5 per plane. Only the normal and distance are read. For
            // Width 64, tile (2,1) and triangle 1, the index is (64 + 2) * 10 + 5 = 665.
            int i = (z * terrain.Width + x) * FloatsPerTile + triangle * FloatsPerPlane;
            return new HullPlane(new Vec3(terrain.Planes[i], terrain.Planes[i + 1], terrain.Planes[i + 2]), terrain.Planes[i + 3]);
        }


        static bool CrossesTriangle(Vec3 crossing, int x, int z, int triangle)
        {
            if (X87.Chop(crossing.X) >> TilesShift != x || X87.Chop(crossing.Z) >> TilesShift != z) return false;
            int offsetX = X87.Chop((double)crossing.X - (x << TilesShift));
            int offsetZ = X87.Chop((double)crossing.Z - (z << TilesShift));
            // Offsets summing past the tile width pick triangle 1; otherwise triangle 0. Offsets
            // (600,600) give 1200, so triangle 1.
            return (offsetX + offsetZ > FirstTriangleReach ? 1 : 0) == triangle;
        }


        internal static bool CrossPlane(HullPlane plane, Vec3 from, Vec3 to, out Vec3 crossing)
        {
            crossing = default;
            double fromSide = VectorMath.PlaneSide(from, plane);
            double toSide = VectorMath.PlaneSide(to, plane);
            // One end must lie past +0.001 and the other below -0.001. Ends grazing the plane
            // never cross it.
            if (!IsInFront(fromSide) && !IsInFront(toSide)) return false;
            if (!IsBehind(fromSide) && !IsBehind(toSide)) return false;

            float side = (float)fromSide;
            // The fraction is fromSide / (fromSide - toSide). Sides 3 and -1 give 0.75 of the way
            // along.
            float fraction = (float)(side / ((double)side - (float)toSide));
            crossing = VectorMath.Sum(from, VectorMath.Scale(VectorMath.Delta(from, to), fraction));
            return true;
        }


        // Past the plane - far enough that a point grazing it does not count.
        static bool IsInFront(double side)
        {
            return X87.Above(side, PlaneThickness);
        }


        static bool IsBehind(double side)
        {
            return !X87.Above(side, PlaneThickness) && X87.Below(side, -PlaneThickness);
        }


        /// <summary>
        /// Holds the state of one trace, passed by ref through every part.
        /// </summary>
        struct Line
        {
            public bool Slides;
            public bool InInterior;
            public bool GroundToo;
            public bool GroundFirst;
            public bool Stopped;
            public int Hull;
            public int Area;
            public SlideRules Rules;
            public Vec3 Start;
            public Vec3 End;
            public Vec3 GroundStart;
            public Vec3 GroundEnd;
            /// <summary>
            /// Mover flags OR'd together, where bit 1 is wall and bit 2 is ground.
            /// </summary>
            public byte Flags;
        }


        const int Outdoors = -1;
        const int TurningObjectHull = 1;
        const byte GroundFlag = 2;
        const byte WallFlag = 1;
        const int PlanesPerTile = 2;
        const int FloatsPerTile = 10;
        const int FloatsPerPlane = 5;
        // More than any crossing can be, so the first one kept is reachable.
        const float FarthestCrossing = 999999f;
        const int FirstTriangleReach = 1 << TilesShift;
        const double PlaneThickness = 0.001;
        const int TilesShift = 10;
    }
}
