using QUAVIRA.Core.Collision;

namespace QUAVIRA.Core.Physics;

/// <summary>
/// An object that turns instead of sliding and carries what is on its deck: either a plain
/// movable or a ship, which heaves, rolls and pitches.
/// </summary>
public sealed class TurningObject
{
    /// <summary>A world unit in model units.</summary>
    private const float WorldToModel = 1f / 16f;

    /// <summary>A model unit in world units.</summary>
    private const float ModelToWorld = 16f;

    /// <summary>The hull the free test runs on.</summary>
    private const int ClippingHull = 1;

    /// <summary>The free search's step and its farthest reach.</summary>
    private const int FreeSearchSteps = 16;
    /// <summary>
    /// Steps of 16 out to 64 give four tries per direction, so at most 40 tries follow the point
    /// itself.
    /// </summary>
    private const int FreeSearchFarthest = 64;

    /// <summary>The flag of a ship.</summary>
    private const uint ShipKind = 2u;

    /// <summary>The turn direction a new ship starts with.</summary>
    private const int StartTurnDirection = 1;

    /// <summary>The scale the model's extent is taken at for the footprint.</summary>
    private const double FootprintScale = 16d;

    /// <summary>What the level's area lookup gives where there is no area.</summary>
    private const int NoArea = -1;

    /// <summary>The directions the free search tries, three components each.</summary>
    private static ReadOnlySpan<float> FreeDirections => new float[]
    {
        0f, 1f, 0f,
        1f, 0f, 0f,
        -1f, 0f, 0f,
        0f, 0f, 1f,
        0f, 0f, -1f,
        1f, 0f, 1f,
        -1f, 0f, -1f,
        1f, 0f, -1f,
        -1f, 0f, 1f,
        0f, -1f, 0f,
    };

    /// <summary>
    /// Make a turning object from a model, its body and its flags; a ship gets its four
    /// physics bodies.
    /// </summary>
    public static TurningObject Make(TurningModel model, WorldObject body, uint flags)
    {
        bool isShip = (flags & ShipKind) != 0;
        // Bodies are stored in the order 0, 2, 1, 3. SetPhysics advances each with the number it
        // was made from, then reads heave from slot 0, pitch from slot 2 and roll from slots 1 and
        // 3 together.
        TurningObject t = new()
        {
            Model = model,
            Body = body,
            Flags = flags,
            Bodies = isShip ? [PhysicsBody.Initial(0), PhysicsBody.Initial(2),
                PhysicsBody.Initial(1), PhysicsBody.Initial(3)] : null,
            TurnDirection = isShip ? StartTurnDirection : 0,
        };
        return t;
    }

    /// <summary>The saved turning record: the flags, and for a ship its motion state.</summary>
    public SavedTurning Saved() => new SavedTurning(
        Flags,
        (Flags & 2u) == 0 ? null : new ShipMotion(Heave, Roll, Pitch, TurnDirection,
            Bodies![0].State, Bodies[1].State, Bodies[2].State));

    /// <summary>Give a turning object back the state that was saved.</summary>
    public void Restore(SavedTurning saved)
    {
        // Flags are taken before the check, so they change even when Restore then throws. Ship
        // motion needs Bodies, which Make only gives to an object made with the ship flag.
        Flags = saved.Flags;
        if (saved.Ship is not { } ship)
        {
            return;
        }
        if (Bodies is not { } bodies)
        {
            throw new InvalidOperationException("a ship's saved motion on a turning object made without its profiles");
        }
        (Heave, Roll, Pitch, TurnDirection) = (ship.Heave, ship.Roll, ship.Pitch, ship.TurnDirection);
        bodies[0].Take(ship.First);
        bodies[1].Take(ship.Second);
        bodies[2].Take(ship.Third);
    }

    public required TurningModel Model { get; init; }

    public required WorldObject Body { get; init; }

    public uint Flags { get; set; }

    public float Heave { get; set; }

    public PhysicsBody[]? Bodies { get; init; }

    public float Roll { get; set; }

    public float Pitch { get; set; }

    public float TurnWish { get; set; }

    public int TurnDirection { get; set; }

    /// <summary>Advance the four bodies, set heave, pitch and roll from them, and clear the
    /// turn wish.</summary>
    public void SetPhysics(float frameTime)
    {
        // An object made without the ship flag has no Bodies and fails here.
        PhysicsBody[] bodies = Bodies!;
        bodies[0].Advance(frameTime, 0);
        bodies[2].Advance(frameTime, 1);
        bodies[1].Advance(frameTime, 2);
        bodies[3].Advance(frameTime, 3);
        Heave = X87.LoadStore(bodies[0].Distance);
        Pitch = bodies[2].Distance;
        // The two bodies are summed in double and rounded once.
        Roll = (float)((double)bodies[1].Distance + bodies[3].Distance);
        TurnWish = 0f;
    }

    /// <summary>A world point in the model's own frame: offset from the body, scaled down and
    /// rotated back.</summary>
    public Vec3 ToModel(Vec3 world)
    {
        // ToModel and ToWorld undo each other: a world point 32 units from the body is 2 model
        // units away, turned back by the heading.
        Mat3 back = Turn().Transposed();
        return VectorMath.Rotate(
            VectorMath.Scale(VectorMath.Delta(Body.Position, world), WorldToModel), back);
    }

    /// <summary>A model point in the world: rotated, scaled back up and placed.</summary>
    public Vec3 ToWorld(Vec3 model) =>
        VectorMath.Sum(Body.Position, VectorMath.Scale(VectorMath.Rotate(model, Turn()), ModelToWorld));

    /// <summary>Whether a model point is free of the model's solid contents.</summary>
    public bool IsFreeAt(Vec3 model) => Model.ContentsAt(model, ClippingHull) != -2;

    /// <summary>A free place for a world point: the point itself if free, else the first free
    /// point along the search directions, in steps of sixteen out to sixty four.</summary>
    public Vec3? FindFreeSpace(Vec3 world)
    {
        // The search runs in model units, so each step of 16 covers 256 world units.
        Vec3 at = ToModel(world);
        if (IsFreeAt(at))
        {
            return ToWorld(at);
        }
        // Directions are tried up first, then along the axes, then the diagonals, and down last;
        // the first free point wins.
        for (int direction = 0; direction < FreeDirections.Length; direction += 3)
        {
            // Diagonals are normalized, so every direction reaches the same distance.
            Vec3 len = VectorMath.Normalized(new Vec3(
                FreeDirections[direction], FreeDirections[direction + 1], FreeDirections[direction + 2]));
            for (int step = FreeSearchSteps; step <= FreeSearchFarthest; step += FreeSearchSteps)
            {
                Vec3 test = VectorMath.Sum(VectorMath.Scale(len, step), at);
                if (IsFreeAt(test))
                {
                    return ToWorld(test);
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Whether this object's lower corners, moved by step, cross the footprint of another
    /// movable along any edge.
    /// </summary>
    public bool MoveCollides(Vec3 step, TurningObject other)
    {
        // The corners lie on the model's base plane at Y 0 and take their extent from the first
        // model.
        Vec3 mins = Model.Mover.Models[0].Mins;
        Vec3 maxs = Model.Mover.Models[0].Maxs;
        Vec3[] corners =
        [
            new Vec3(mins.X, 0f, mins.Z), new Vec3(mins.X, 0f, maxs.Z),
            new Vec3(maxs.X, 0f, maxs.Z), new Vec3(maxs.X, 0f, mins.Z),
        ];
        Mat3 turn = Turn();
        for (int i = 0; i < corners.Length; i++)
        {
            corners[i] = InWorld(corners[i], turn, step);
        }
        Footprint footing = other.Footprint();
        for (int i = 0; i < corners.Length; i++)
        {
            // (i + 1) & 3 wraps corner 3 back to 0, which closes the rectangle; each edge is
            // tested in both directions.
            Vec3 next = corners[(i + 1) & 3];
            if (footing.Stops(corners[i], next) || footing.Stops(next, corners[i]))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Whether this object's lower corners, turned by the angle on top of its heading, cross
    /// the footprint of another movable along any edge.
    /// </summary>
    public bool TurnCollides(float angle, TurningObject other)
    {
        Vec3 mins = Model.Mover.Models[0].Mins;
        Vec3 maxs = Model.Mover.Models[0].Maxs;
        Vec3[] corners =
        [
            new Vec3(mins.X, 0f, mins.Z), new Vec3(mins.X, 0f, maxs.Z),
            new Vec3(maxs.X, 0f, maxs.Z), new Vec3(maxs.X, 0f, mins.Z),
        ];
        // Heading plus angle is summed in double before Chop.
        Mat3 turn = TrigTables.Game.TurnY(X87.Chop(Body.Heading + (double)angle));
        for (int i = 0; i < corners.Length; i++)
        {
            corners[i] = VectorMath.Sum(VectorMath.Scale(VectorMath.Rotate(corners[i], turn),
                ModelToWorld), Body.Position);
        }
        Footprint footing = other.Footprint();
        for (int i = 0; i < corners.Length; i++)
        {
            Vec3 next = corners[(i + 1) & 3];
            if (footing.Stops(corners[i], next) || footing.Stops(next, corners[i]))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>This object as a footprint of four planes around its current place, at the
    /// model's extent.</summary>
    public Footprint Footprint()
    {
        Mat3 turn = Turn();
        // One extent serves all four sides: the Z extent times 16, e.g. a maxs Z of -3 gives 48.
        float radius = (float)X87.Abs(Model.Mover.Models[0].Maxs.Z * FootprintScale);
        Vec3 zPos = VectorMath.Rotate(new Vec3(0f, 0f, 1f), turn);
        Vec3 zNeg = VectorMath.Rotate(new Vec3(0f, 0f, -1f), turn);
        Vec3 xPos = VectorMath.Rotate(new Vec3(1f, 0f, 0f), turn);
        Vec3 xNeg = VectorMath.Rotate(new Vec3(-1f, 0f, 0f), turn);
        return new Footprint(
        [
            new HullPlane(zPos, OpenDistance(zPos, zPos, radius)),
            new HullPlane(zNeg, StoredDistance(zNeg, radius)),
            new HullPlane(xPos, OpenDistance(xPos, zNeg, radius)),
            new HullPlane(xNeg, OpenDistance(xNeg, zNeg, radius)),
        ]);
    }

    private float OpenDistance(Vec3 normal, Vec3 dot, float extent)
    {
        Vec3 end = VectorMath.Scale(normal, extent);
        float x = (float)((double)Body.Position.X + end.X);
        double y = (double)Body.Position.Y + end.Y;
        double z = (double)Body.Position.Z + end.Z;
        return (float)(y * dot.Y + x * (double)dot.X + z * dot.Z);
    }

    private float StoredDistance(Vec3 normal, float extent) =>
        (float)VectorMath.Dot(VectorMath.Sum(Body.Position, VectorMath.Scale(normal, extent)),
            normal);

    /// <summary>Whether both bow corners, moved by step, lie outside any area and over water;
    /// each corner's result is written to bowCorners.</summary>
    public bool MoveIsValid(
        Vec3 step,
        int[] bowCorners,
        Func<Vec3, int> areaAt,
        Func<int, int, byte> tileWater)
    {
        // Only the two corners on the maxs Z edge are tested, with index 0 on the mins X side and
        // index 1 on the maxs X side.
        Vec3 mins = Model.Mover.Models[0].Mins;
        Vec3 maxs = Model.Mover.Models[0].Maxs;
        Vec3[] corners =
        [
            new Vec3(mins.X, 0f, maxs.Z),
            new Vec3(maxs.X, 0f, maxs.Z),
        ];
        Mat3 turn = Turn();
        bool valid = true;
        for (int i = 0; i < corners.Length; i++)
        {
            Vec3 world = InWorld(corners[i], turn, step);
            // A corner inside any area fails the move and counts as out of water.
            if (areaAt(world) != NoArea)
            {
                valid = false;
                bowCorners[i] = 0;
            }
            else
            {
                // Tiles are 1024 world units wide, so X 3000 falls in tile 2. A corner at a
                // negative tile keeps its last BowCorners value and does not affect the result.
                int x = X87.Chop(world.X) >> 10;
                int z = X87.Chop(world.Z) >> 10;
                if (x >= 0 && z >= 0)
                {
                    bool water = tileWater(x, z) != 0;
                    valid &= water;
                    bowCorners[i] = water ? 1 : 0;
                }
            }
        }
        return valid;
    }

    /// <summary>
    /// step is added after the corner is turned and before scaling, so it is a world-direction move
    /// in model units, i.e. a world move divided by 16.
    /// </summary>
    private Vec3 InWorld(Vec3 corner, Mat3 turn, Vec3 step) =>
        VectorMath.Sum(
            VectorMath.Scale(VectorMath.Sum(VectorMath.Rotate(corner, turn), step), ModelToWorld),
            Body.Position);

    /// <summary>The body's turn as a matrix, from its heading truncated to an integer.</summary>
    private Mat3 Turn() => TrigTables.Game.TurnY(X87.Chop(Body.Heading));
}
