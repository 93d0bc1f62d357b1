namespace QUAVIRA.Core.Automap;

/// <summary>
/// One level's automap: which of its parts the figure stands over and what it has uncovered, using a shared
/// <see cref="FogRays"/> table.
/// </summary>
public sealed class LevelAutomap
{
    private const int BoxFloats = 9;
    private const int Around = 3;
    private const int LocalCentre = 128;

    private readonly FogRays _rays;

    /// <summary>
    /// Overlap boxes, nine floats each: a kind, the level, the part shown inside the box, then the two corners.
    /// </summary>
    private static ReadOnlySpan<float> OverlapBoxes =>
    [
        0, 0, 1, 242688f, -1024f, 272384f, 286720f, -14336f, 231424f,
        0, 0, 0, 40960f, 256f, 123904f, 54272f, -14336f, 113664f,
        0, 3, 2, 163840f, 8192f, 65536f, 177152f, -8192f, 36864f,
        0, 3, 1, 163840f, 13000f, 65536f, 177152f, 8192f, 36864f,
        0, 3, 0, 163840f, 18000f, 65536f, 177152f, 13000f, 36864f,
    ];

    /// <summary>
    /// Block indices of the 3 by 3 neighbourhood around the figure's block, row by row. -1 marks a
    /// block outside the part or not yet placed.
    /// </summary>
    private readonly int[] _blocks = new int[9];

    public LevelAutomap(int level, IReadOnlyList<AutomapPart> parts, FogRays rays)
    {
        Level = level;
        Parts = parts;
        _rays = rays;
        // Before the first Place every neighbour is -1, so Uncover would treat all of it as wall.
        Array.Fill(_blocks, -1);
    }

    public int Level { get; }
    public IReadOnlyList<AutomapPart> Parts { get; }

    /// <summary>The square the figure stands over now, -1 outside them all.</summary>
    public int Current { get; private set; } = -1;

    public AutomapPart? CurrentPart => Current < 0 ? null : Parts[Current];

    /// <summary>On-part pixel of the figure.</summary>
    public int ViewX { get; private set; }
    public int ViewY { get; private set; }

    /// <summary>Ray index the sweep starts at.</summary>
    public int Heading { get; private set; }

    /// <summary>Latest position asked for.</summary>
    public Vec3 Viewer { get; private set; }

    public float ViewScale { get; set; } = 1f;

    public bool Radar { get; set; }

    public void Update(int heading, Vec3 at)
    {
        Viewer = at;
        Turn(heading);
        Move(at);
    }

    /// <summary>
    /// The heading less a quarter turn, wrapped to 1024 steps, scaled to four times the ray count and chopped.
    /// </summary>
    public void Turn(int heading)
    {
        // A heading of 128 gives 0. A heading of 0 gives (-128 & 1023) = 896, and 204 * 896 / 1024
        // = 178.5 chops to 178.
        Heading = X87.Chop(_rays.Count * 4 * ((heading - 128 & 1023) / 1024d));
    }

    /// <summary>
    /// Looks for a new square only when the figure left its own, then sets the pixel position and the nine block
    /// indices and uncovers around the figure.
    /// </summary>
    public void Move(Vec3 at)
    {
        // The current part is checked first, so where parts overlap the figure stays on its own
        // rather than on whichever Find reaches first.
        if (Current >= 0 && (!Parts[Current].Holds(at) || !OverlapAllows(Current, at)))
            Current = -1;
        if (Current < 0)
            Current = Find(at);
        if (Current >= 0)
        {
            Place(at);
            Uncover();
        }
    }

    /// <summary>
    /// First part that holds the point and that the overlap boxes allow, -1 for none.
    /// </summary>
    private int Find(Vec3 at)
    {
        // The order of Parts decides which part wins where bounds overlap.
        for (int part = 0; part < Parts.Count; part++)
            if (Parts[part].Holds(at) && OverlapAllows(part, at))
                return part;
        return -1;
    }

    private bool OverlapAllows(int part, Vec3 at)
    {
        var boxes = OverlapBoxes;
        for (int b = 0; b < boxes.Length; b += BoxFloats)
        {
            var box = boxes.Slice(b, BoxFloats);
            // Inside means X between the corners 3 and 6, Y below 4 and above 7, and Z below 5 and
            // above 8. The first matching box decides the part outright.
            if (box[0] == 0 && box[1] == Level && at.X > box[3] && at.Y < box[4] && at.Z < box[5]
                && at.X < box[6] && at.Y > box[7] && at.Z > box[8])
                return part == (int)box[2];
        }
        // Outside every box, a part named by any box of this level is refused, while other parts
        // pass.
        for (int b = 0; b < boxes.Length; b += BoxFloats)
            if (boxes[b] == 0 && boxes[b + 1] == Level && part == boxes[b + 2])
                return false;
        return true;
    }

    private void Place(Vec3 at)
    {
        var part = Parts[Current];
        // Rows are measured down from Max.Z.
        float dx = at.X - part.Min.X, dz = at.Z - part.Max.Z;
        // With bounds 0 to 8192 over 256 pixels, a pixel is 32 units, so dx 1000 gives floor(31.25
        // + 0.5) = 31.
        ViewX = Clamp(X87.Chop(X87.Floor((X87.Abs(dx) / (((double)part.Max.X - part.Min.X) / part.Width)) + 0.5)), part.Width);
        ViewY = Clamp(X87.Chop(X87.Floor((X87.Abs(dz) / (((double)part.Max.Z - part.Min.Z) / part.Height)) + 0.5)), part.Height);
        int blockX = ViewX / AutomapPart.BlockSide, blockY = ViewY / AutomapPart.BlockSide;
        int index = 0;
        for (int y = blockY - 1; y <= blockY + 1; y++)
            for (int x = blockX - 1; x <= blockX + 1; x++)
                _blocks[index++] = y < 0 || x < 0 || y >= part.BlocksHigh || x >= part.BlocksWide
                    ? -1 : x + (y * part.BlocksWide);
    }

    /// <summary>Clamps a pixel into the range 0 to size - 1.</summary>
    private static int Clamp(int value, int size) => value < 0 ? 0 : value >= size ? size - 1 : value;

    /// <summary>Uncovers the figure's own pixel, then a quarter circle of rays from the heading on, each stopping on a wall.</summary>
    private void Uncover()
    {
        var ground = CurrentPart!.Ground;
        // The figure sits in the middle cell of a 384 by 384 local frame, at 128 to 255. Rays move
        // at most 31 pixels per axis, so they stay between 97 and 286, inside the three blocks
        // each way.
        int startX = AutomapPart.BlockSide + (ViewX % AutomapPart.BlockSide);
        int startY = AutomapPart.BlockSide + (ViewY % AutomapPart.BlockSide);
        bool IsWall(int x, int y)
        {
            int block = _blocks[((y >> 7) * Around) + (x >> 7)];
            // A pixel in a missing block counts as wall, as does one whose ground bit is clear.
            return block < 0 || (ground[block][((y & 127) * 16) + ((x & 127) >> 3)] & (1 << (7 - (x & 7)))) == 0;
        }
        void Explore(int x, int y)
        {
            int block = _blocks[((y >> 7) * Around) + (x >> 7)];
            if (block >= 0)
                CurrentPart.Explored[block][((y & 127) * 16) + ((x & 127) >> 3)] |= (byte)(1 << (7 - (x & 7)));
        }
        Explore(startX, startY);
        int ray = Heading;
        // Only Count rays are walked, one quarter turn starting from Heading, and the index wraps
        // around the full circle.
        for (int traversed = 0; traversed < _rays.Count; traversed++, ray++)
        {
            int rayIndex = ray % (4 * _rays.Count);
            int quarter = rayIndex / _rays.Count;
            var steps = _rays[rayIndex % _rays.Count];
            int x = startX, y = startY;
            foreach (byte step in steps)
            {
                Step(quarter, ref x, ref y, step);
                // A ray stops on the wall pixel and leaves it unexplored.
                if (IsWall(x, y))
                    break;
                Explore(x, y);
            }
        }
    }

    private static void Step(int quarter, ref int x, ref int y, byte step)
    {
        int dx, dy;
        switch (quarter)
        {
            case 0: dx = 1; dy = -1; break;
            // Swapping 0 and 1 in quarters 1 and 3 turns the table a quarter at a time. Ray 0 goes
            // up in quarter 0, right in 1, down in 2 and left in 3, and a 2 stays diagonal.
            case 1: step = step < 2 ? (byte)(step ^ 1) : step; dx = 1; dy = 1; break;
            case 2: dx = -1; dy = 1; break;
            default: step = step < 2 ? (byte)(step ^ 1) : step; dx = -1; dy = -1; break;
        }
        if (step != 1)
            x += dx;
        if (step != 0)
            y += dy;
    }

    /// <summary>Forgets the current square and its blocks.</summary>
    public void Reset()
    {
        Current = -1;
        // Without this, the next Move would reuse block indices of the old part until Place
        // overwrites them.
        Array.Fill(_blocks, -1);
    }
}
