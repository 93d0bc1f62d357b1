/*
 * Models a convex six-sided solid, either the box around an object or a terrain wall tile, and
 * finds where a line segment first enters it. FromObject or FromWall fills the six plane
 * distances, and FromWall may switch in a 45-degree normal set. HitDistance then runs Clip, which
 * treats the planes as a chain: in front of any plane is empty, behind plane i leads to plane i+1,
 * and behind plane 5 is solid. The caller gets back the plane crossed and the squared distance to
 * the first solid point.
 */
using QUAVIRA.Core.Collision;

namespace QUAVIRA.Core.Physics;

internal sealed class ObjectHull
{
    private const int Planes = 6;
    /// <summary>
    /// Leaf for empty space; it is also the plane and distance reported when nothing is hit.
    /// </summary>
    private const int Empty = -1;
    private const int Solid = -2;
    /// <summary>
    /// Tolerance within which a point counts as lying on a plane.
    /// </summary>
    private const double OnPlane = 0.0001;
    private const double BoxShare = 0.7071067812;
    /// <summary>
    /// Added to an object's lower bound when ReachesDown is set, extending its hull 4096 units
    /// further down.
    /// </summary>
    private const double ReachDown = -4096.0;
    /// <summary>
    /// Walls reach 4096 units above and below the tile height, with the pads added on top.
    /// </summary>
    private const double WallHalfHeight = 4096.0;
    private const float TileSize = 1024.0f;
    /// <summary>
    /// Axis-aligned walls extend 512 units past each side of their 1024-unit tile on X and Z.
    /// </summary>
    private const double WallBelow = -512.0;
    private const double WallBeyond = 512.0;

    /// <summary>
    /// Index order matches _boxNormals: 0 and 1 are ±Y, and 2 to 5 are the four horizontal
    /// diagonals, each of length 1 when s is √0.5.
    /// </summary>
    private static Vec3[] Diagonal(float s) =>
    [
        new Vec3(0.0f, 1.0f, 0.0f),
        new Vec3(0.0f, -1.0f, 0.0f),
        new Vec3(s, 0.0f, s),
        new Vec3(-s, 0.0f, -s),
        new Vec3(s, 0.0f, -s),
        new Vec3(-s, 0.0f, s),
    ];

    /// <summary>
    /// Planes 0 to 5 face +Y, −Y, +Z, −Z, +X and −X.
    /// </summary>
    private readonly Vec3[] _boxNormals =
    [
        new Vec3(0.0f, 1.0f, 0.0f),
        new Vec3(0.0f, -1.0f, 0.0f),
        new Vec3(0.0f, 0.0f, 1.0f),
        new Vec3(0.0f, 0.0f, -1.0f),
        new Vec3(1.0f, 0.0f, 0.0f),
        new Vec3(-1.0f, 0.0f, 0.0f),
    ];

    private readonly Vec3[] _diagonalNormals = Diagonal((float)X87.Sqrt(0.5));

    /// <summary>
    /// A point p is behind plane i, on its inside, when p·Normals[i] is below _distances[i].
    /// </summary>
    private readonly float[] _distances = new float[Planes];

    public ObjectHull()
    {
        Normals = _boxNormals;
    }

    public Vec3[] Normals { get; private set; }

    public float Distance(int plane) => _distances[plane];

    /// <summary>
    /// Box of o's base ± radius × 0.7071 on X/Z and ± ModelLift on Y, grown by pads, so tracing the
    /// mover's base point stands for sweeping its pad box. Negative faces store negated bounds.
    /// Example: base at the origin, radius 100, lift 50, pads ±70.71 and ±40 give Y −90..90 and X
    /// −141.42..141.42.
    /// </summary>
    public void FromObject(WorldObject o, HullBox pads)
    {
        Vec3 basePoint = o.CollisionBase;
        _distances[0] = (float)((double)basePoint.Y + o.ModelLift + pads.Maxs.Y);
        double low = (double)basePoint.Y - o.ModelLift;
        if (o.ReachesDown)
        {
            low += ReachDown;
        }
        _distances[1] = (float)-(low + pads.Mins.Y);
        double share = o.ModelRadius * BoxShare;
        _distances[2] = (float)(basePoint.Z + share + pads.Maxs.Z);
        _distances[3] = (float)-(basePoint.Z - share + pads.Mins.Z);
        _distances[4] = (float)(basePoint.X + share + pads.Maxs.X);
        _distances[5] = (float)-(basePoint.X - share + pads.Mins.X);
    }

    /// <summary>
    /// Returns true when it switched in the diagonal normals; the caller must use the plane index
    /// and then call UseBoxNormals. A low nibble of 0 or 0x0F gives an axis box. Any other value
    /// gives a square turned 45 degrees whose slanted faces pass through the tile's four corners,
    /// with no pads on X and Z.
    /// </summary>
    public bool FromWall(Vec3 corner, byte wall, HullBox pads)
    {
        _distances[0] = (float)(corner.Y + WallHalfHeight + pads.Maxs.Y);
        _distances[1] = (float)-(corner.Y - WallHalfHeight + pads.Mins.Y);
        int face = wall & 0x0F;
        if (face == 0 || face == 0x0F)
        {
            _distances[3] = (float)-(corner.Z + WallBelow);
            _distances[5] = (float)-(corner.X + WallBelow);
            _distances[2] = (float)((double)corner.Z + TileSize + WallBeyond);
            _distances[4] = (float)((double)corner.X + TileSize + WallBeyond);
            return false;
        }
        Normals = _diagonalNormals;
        Vec3[] normals = Normals;
        float minX = (float)((double)corner.X + TileSize);
        float maxX = (float)((double)minX - TileSize);
        float maxZ = (float)((double)corner.Z + TileSize);
        _distances[3] = Dot(normals[3], corner.X, corner.Y, corner.Z);
        _distances[4] = Dot(normals[4], minX, corner.Y, corner.Z);
        _distances[2] = Dot(normals[2], minX, corner.Y, maxZ);
        _distances[5] = Dot(normals[5], maxX, corner.Y, maxZ);
        return true;
    }

    private static float Dot(Vec3 n, float x, float y, float z) =>
        (float)((double)n.Y * y + (double)n.X * x + (double)n.Z * z);

    public void UseBoxNormals() => Normals = _boxNormals;

    /// <summary>
    /// Returns -1 on a miss, or when from already lies inside, since no plane was crossed then.
    /// </summary>
    public float HitDistance(Vec3 from, Vec3 to, out int plane)
    {
        var hit = new Hit { Plane = Empty };
        Clip(from, to, Empty, 0, ref hit);
        plane = hit.Plane;
        if (!hit.Found || hit.Plane < 0)
        {
            return Empty;
        }
        return (float)VectorMath.LengthSquared(VectorMath.Delta(from, hit.Point));
    }

    /// <summary>
    /// A crossing recurses on both halves in segment order, so the first solid piece found is the
    /// nearest. lastPlane carries the plane most recently crossed onto its back side.
    /// </summary>
    private void Clip(Vec3 start, Vec3 end, int lastPlane, int node, ref Hit hit)
    {
        if (hit.Found)
        {
            return;
        }
        if (node < 0)
        {
            if (node == Solid)
            {
                hit = new Hit { Found = true, Plane = lastPlane, Point = start with { X = X87.LoadStore(start.X) } };
            }
            return;
        }
        int front = Empty;
        int behind = node == 5 ? Solid : node + 1;
        switch (Split(node, start, end, out Vec3 middle))
        {
            case SegmentSplit.InFront:
                Clip(start, end, lastPlane, front, ref hit);
                break;
            case SegmentSplit.Behind:
                Clip(start, end, lastPlane, behind, ref hit);
                break;
            case SegmentSplit.CrossesFromFront:
                Clip(start, middle, lastPlane, front, ref hit);
                Clip(middle, end, node, behind, ref hit);
                break;
            case SegmentSplit.CrossesFromBehind:
                Clip(start, middle, lastPlane, behind, ref hit);
                Clip(middle, end, node, front, ref hit);
                break;
        }
    }

    private SegmentSplit Split(int plane, Vec3 start, Vec3 end, out Vec3 middle)
    {
        middle = default;
        Vec3 normal = Normals[plane];
        double startDistance = (double)start.Y * normal.Y + (double)start.X * normal.X + (double)start.Z * normal.Z - _distances[plane];
        double endDistance = (double)end.Y * normal.Y + (double)end.X * normal.X + (double)end.Z * normal.Z - _distances[plane];
        int startSide = Side(startDistance);
        int endSide = Side(endDistance);
        // Both ends in front of or on the plane, so the whole piece is outside this plane.
        if (startSide != 1 && endSide != 1)
        {
            return SegmentSplit.InFront;
        }
        if (startSide != 0 && endSide != 0)
        {
            return SegmentSplit.Behind;
        }
        // Fraction where the signed distance reaches zero; for example, distances 3 and −1 give
        // 0.75.
        float fraction = (float)((float)startDistance / ((double)(float)startDistance - (float)endDistance));
        middle = VectorMath.Sum(start, VectorMath.Scale(VectorMath.Delta(start, end), fraction));
        return startSide != 1 ? SegmentSplit.CrossesFromFront : SegmentSplit.CrossesFromBehind;
    }

    private static int Side(double d)
    {
        if (d.Above(OnPlane))
        {
            return 0;
        }
        return d.AboveOrEqual(-OnPlane) ? 2 : 1;
    }

    private struct Hit
    {
        public bool Found;
        public int Plane;
        public Vec3 Point;
    }
}
