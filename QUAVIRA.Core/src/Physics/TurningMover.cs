using QUAVIRA.Core.Collision;
using QUAVIRA.Core.World;

namespace QUAVIRA.Core.Physics;

/// <summary>
/// Moves and turns turning objects, carrying whatever rides on them.
/// </summary>
public sealed class TurningMover
{
    private ObjectWorld _world;
    private TurningObjects _turning;
    private ITurningLevel _level;
    private IWorldSeams _seams;

    /// <summary>The flag of a plain movable.</summary>
    private const uint NormalKind = 1u;

    /// <summary>The flag of a ship, which pitches, rolls and bobs.</summary>
    private const uint ShipKind = 2u;

    /// <summary>The collision test Hit is asked for.</summary>
    private const int HitMode = 1;

    /// <summary>The most objects one move may carry; anything beyond is not carried.</summary>
    private const int MostCarried = 64;

    /// <summary>A world unit in model units.</summary>
    private const float ModelScale = 1f / 16f;

    /// <summary>The factor that turns a move into its reverse.</summary>
    private const float Backwards = -1f;

    /// <summary>The height a creature of the second kind is placed at on a ship.</summary>
    private const float RaftHeight = 96f;

    /// <summary>A creature's height in model units.</summary>
    private const double HeightToModel = 1d / 16d;

    /// <summary>The turn speed per second when a ship turns away.</summary>
    private const float TurnRate = 96.0f;

    private const float TurnRateBack = -96.0f;

    /// <summary>The half added before flooring.</summary>
    private const double Half = 0.5;

    /// <summary>An object a move carried, with where it was before.</summary>
    private readonly record struct Carried(WorldObject Object, Vec3 Position, Vec3 CreaturePosition);

    /// <summary>Whether each of the two bow corners was last found in the water.</summary>
    public int[] BowCorners { get; }

    /// <summary>
    /// Both bow corners start at 0, as if neither were in water, until MoveIsValid first writes
    /// them.
    /// </summary>
    public TurningMover(ObjectWorld world, TurningObjects turning, ITurningLevel level,
        IWorldSeams seams)
    {
        _world = world;
        _turning = turning;
        _level = level;
        _seams = seams;
        _moveList = new List<Carried>();
        BowCorners = [0, 0];
    }

    /// <summary>
    /// Move a turning object after its body moved. A ship pitches, rolls and bobs first; both a
    /// ship and a plain mover carry what rides on them.
    /// </summary>
    public void Move(MoveRequest request, PhysicsFrame frame, List<WorldObject> pushList)
    {
        // The request object must carry a Turning. The ship flag is tested first, so an object
        // with both flags moves as a ship; with neither flag nothing moves and the grid is left
        // alone.
        TurningObject turning = request.Object.Turning!;
        if ((turning.Flags & ShipKind) != 0)
        {
            MoveShip(request, turning, frame, pushList);
        }
        else if ((turning.Flags & NormalKind) != 0)
        {
            MoveOther(request, turning, frame, pushList);
        }
    }

    /// <summary>
    /// A ship pitches, rolls and bobs, and its creature's height follows the heave.
    /// </summary>
    private void MoveShip(MoveRequest r, TurningObject t, PhysicsFrame frame, List<WorldObject> pushList)
    {
        WorldObject body = r.Object;
        Creature creature = body.Creature!;
        // The body leaves the grid under its old position here, and Carry adds it back at its
        // final place; every path through Move has to keep this pairing.
        _world.Grid.Remove(body, r.OldPosition);
        CreatureType? type = creature.Type;
        if (type is not null)
        {
            // SetPhysics reads Bodies, which Make only gives to an object made with the ship flag.
            t.SetPhysics(frame.FrameTime);
            if ((type.KindFlags & MostCarried) != 0)
            {
                // The height is changed before Carry, so the heave becomes part of the
                // displacement the riders are carried by.
                creature.Position = creature.Position with { Y = t.Heave };
            }
            else if ((type.KindFlags2 & 1) != 0)
            {
                creature.Position = creature.Position with { Y = RaftHeight };
            }
            // Anything else keeps the height the move left it on.
        }
        Carry(r, t, frame, pushList);
    }

    private void MoveOther(MoveRequest r, TurningObject t, PhysicsFrame frame, List<WorldObject> pushList)
    {
        _world.Grid.Remove(r.Object, r.OldPosition);
        if ((t.Flags & NormalKind) != 0)
        {
            Carry(r, t, frame, pushList);
        }
    }

    /// <summary>
    /// Move the turning object by the displacement its body made, carrying its riders; when the
    /// move is refused the body goes back to where it began.
    /// </summary>
    /// <param name="pushList">Receives what the move carried.</param>
    private void Carry(MoveRequest r, TurningObject t, PhysicsFrame frame, List<WorldObject> pushList)
    {
        WorldObject body = r.Object;
        Creature creature = body.Creature!;
        // The displacement runs from the requested old position to where the creature is now, e.g.
        // old (0,10,0) and now (32,12,0) give (32,2,0).
        Vec3 displacement = VectorMath.Delta(r.OldPosition, creature.Position);
        Vec3 place = r.OldPosition;
        // A displacement of about zero carries nothing and leaves pushList as it was, but the body
        // still goes back to the old position.
        if (!VectorMath.IsAboutZero(displacement))
        {
            pushList.Clear();
            if (!MoveTurning(t, displacement, frame, pushList, ref place))
            {
                place = r.OldPosition;
            }
        }
        // Creature and body always end on the same place, and the grid entry is keyed by it.
        creature.Position = place;
        body.Position = place;
        body.SetCollisionBase(creature.Position);
        _world.Grid.Add(body, creature.Position);
    }

    /// <summary>
    /// Move a turning object: a ship is first tested against the water at its bow, then every
    /// object in the nearby cells is either tested as another movable or carried along.
    ///
    /// Returns whether the movable could be placed; on a refusal everything carried is put back.
    /// </summary>
    private bool MoveTurning(TurningObject t, Vec3 move, PhysicsFrame frame, List<WorldObject> pushList,
        ref Vec3 place)
    {
        // Only objects remembered during this move may be put back on a refusal.
        _moveList.Clear();
        WorldObject body = t.Body;
        // Start from where the move began, so bow corners and landings are measured before the
        // move.
        body.Position = place;
        TurningModel turningModel = t.Model;
        turningModel.Origin = body.Position with { Z = X87.LoadStore(body.Position.Z) };
        pushList.Clear();
        // Skip stays set for the whole move; every return below clears it again.
        _turning.Skip = t;

        Mat3 turn = TrigTables.Game.TurnY(X87.Chop(body.Heading)).Transposed();
        // Model units are a sixteenth of world units, so a move of (32,0,16) is (2,0,1). backwards
        // is that move turned into the model's frame and reversed; CarryOne uses it as the second
        // landing ray.
        Vec3 localMove = VectorMath.Scale(move, ModelScale);
        Vec3 backwards = VectorMath.Scale(VectorMath.Rotate(localMove, turn), Backwards);

        if ((t.Flags & ShipKind) != 0)
        {
            // MoveIsValid writes BowCorners whether or not it passes, and TurnAway reads them to
            // choose the turn.
            if (!t.MoveIsValid(localMove, BowCorners, _level.AreaAt, _level.TileWater))
            {
                _turning.Skip = null;
                PutBack();
                TurnAway(t, frame);
                return false;
            }
        }

        (int cx, int cz) = ObjectGrid.CellOf(body.Position);
        // Walk the 3 by 3 cells around the body, skipping any outside the 96 by 96 grid.
        for (int z = cz - 1; z <= cz + 1; z++)
        {
            for (int x = cx - 1; x <= cx + 1; x++)
            {
                if (z is < 0 or >= 96 || x is < 0 or >= 96)
                {
                    continue;
                }
                WorldObject? head = _world.Grid.Head(x, z);
                for (WorldObject? k = head; k is not null; k = k.GridNext)
                {
                    k.CarryMark = null;
                }
                for (WorldObject? k = head; k is not null; k = k.GridNext)
                {
                    if (!MayCarry(t, k))
                    {
                        continue;
                    }
                    TurningObject? other = k.Turning;
                    if (other is not null)
                    {
                        // Another movable is never carried, only tested.
                        if (t.MoveCollides(localMove, other))
                        {
                            // A blocked movable refuses the whole move and undoes whatever earlier
                            // cells carried.
                            _turning.Skip = null;
                            PutBack();
                            return false;
                        }
                        continue;
                    }
                    CarryOne(t, k, move, backwards);
                }
            }
        }

        // place becomes the start plus the full move, and Carry gives it to both creature and
        // body.
        place = VectorMath.Sum(body.Position, move);
        _turning.Skip = null;
        t.Model.Origin = place;

        pushList.Clear();
        // pushList is filled only on success, in the order the objects were first carried.
        pushList.AddRange(_moveList.Select(e => e.Object));
        return true;
    }

    /// <summary>Whether an object is one the turn may carry: the body itself, anything already
    /// looked at, a flagged one, a tiny one and one with no weight are left where they stand.</summary>
    private bool MayCarry(TurningObject t, WorldObject k)
    {
        return k != t.Body
               && k.CarryMark is null
               && (k.Flags108 & 1) == 0
               && X87.BitsBelow(k.ModelRadius, 1f) == false
               && (k.ObjectFlags & 0x20) == 0
               && X87.Equal(0.0, _world.WeightOf(k)) == false;
    }

    /// <summary>
    /// Carry one free object along with the movable's own move, to the nearest free place on
    /// the model where it would land.
    /// </summary>
    private void CarryOne(TurningObject t, WorldObject k, Vec3 move, Vec3 backwards)
    {
        (Vec3 model, Vec3 hit)? landed = Landing(t, k, _ => backwards);
        if (landed is null)
        {
            return;
        }
        (Vec3 back, Vec3 from) = landed.Value;
        Vec3 want = VectorMath.Sum(t.ToWorld(back), move);
        // The body is shifted by the move only while FindFreeSpace runs, so the free place is
        // found on the deck where it will be. It must be put back before anything else reads it.
        Vec3 saved = t.Body.Position;
        t.Body.Position = VectorMath.Sum(saved, move);
        Vec3? free = t.FindFreeSpace(want);
        t.Body.Position = saved;
        if (free is not null)
        {
            MoveCarried(k, VectorMath.Delta(from, free.Value));
        }
    }

    /// <summary>Turn a movable by an angle, carrying whatever stands on it.</summary>
    /// <returns>Whether every object could be placed; the heading is set on success.</returns>
    public bool Rotate(TurningObject t, float angle, List<WorldObject> pushList, out float heading)
    {
        // heading stays 0 whenever the turn is refused, so callers may only use it on true.
        heading = 0;
        _moveList.Clear();
        WorldObject body = t.Body;
        TurningModel turningModel = t.Model;
        turningModel.Origin = body.Position with { Z = X87.LoadStore(body.Position.Z) };
        pushList.Clear();
        _turning.Skip = t;

        // The angle is floored after adding a half. 2.4 gives 2 and 2.6 gives 3, while anything in
        // [-0.5, 0.5) gives 0 and is refused.
        float step = (float)X87.Floor(angle + Half);
        if (step == 0)
        {
            return Refuse();
        }
        if ((t.Flags & 2u) != 0)
        {
            // A ship records which way it was asked to turn, as 1 or -1, even when the turn is
            // then refused; SetPhysics clears it.
            t.TurnWish = X87.AboveOrEqual(0.0, angle) ? -1f : 1f;
        }

        Mat3 turn = TrigTables.Game.TurnY(X87.Chop(step));
        // back is the transpose of turn; TurnOne builds the second landing ray from it.
        Mat3 back = turn.Transposed();
        (int cx, int cz) = ObjectGrid.CellOf(body.Position);
        for (int z = cz - 1; z <= cz + 1; z++)
        {
            for (int x = cx - 1; x <= cx + 1; x++)
            {
                if (z is < 0 or >= 96 || x is < 0 or >= 96)
                {
                    continue;
                }
                WorldObject? head = _world.Grid.Head(x, z);
                for (WorldObject? k = head; k is not null; k = k.GridNext)
                {
                    k.CarryMark = null;
                }
                for (WorldObject? k = head; k is not null; k = k.GridNext)
                {
                    if (!MayCarry(t, k))
                    {
                        continue;
                    }
                    TurningObject? other = k.Turning;
                    if (other is not null)
                    {
                        if (t.TurnCollides(step, other))
                        {
                            return Refuse();
                        }
                        continue;
                    }
                    TurnOne(t, k, step, turn, back);
                }
            }
        }

        _turning.Skip = null;
        // The body's own heading is left unchanged here; the caller applies the returned heading.
        heading = (float)((double)body.Heading + step);
        pushList.AddRange(_moveList.Select(e => e.Object));
        return true;
    }

    /// <summary>A turn that could not be made: everything carried is put back.</summary>
    private bool Refuse()
    {
        _turning.Skip = null;
        PutBack();
        return false;
    }

    /// <summary>
    /// Turn one free object with a movable: it is carried to the nearest free place where it
    /// would stand after the turn.
    /// </summary>
    private void TurnOne(TurningObject t, WorldObject k, float step, Mat3 turn, Mat3 back)
    {
        (Vec3 model, Vec3 _)? landed = Landing(
            t, k, at => VectorMath.Delta(at, VectorMath.Rotate(at, back)));
        // The second ray runs from the point to where the reverse turn would take it. An object
        // hit by neither ray stays where it is.
        if (landed is null)
        {
            return;
        }
        Vec3 back0 = landed.Value.model;
        Vec3 from = t.ToWorld(back0);
        Vec3 want = t.ToWorld(VectorMath.Rotate(back0, turn));
        float saved = t.Body.Heading;
        // The heading is advanced only while FindFreeSpace runs, so the search happens on the
        // turned deck. It is restored right after.
        t.Body.Heading = (float)((double)saved + step);
        Vec3? free = t.FindFreeSpace(want);
        t.Body.Heading = saved;
        if (free is not null)
        {
            MoveCarried(k, VectorMath.Delta(from, free.Value));
        }
    }

    /// <summary>
    /// Move one carried object. The move is clipped against the world, and for a creature also
    /// from its feet up to its height; an object that cannot be moved, or one beyond the most
    /// carried, stays where it was.
    /// </summary>
    private bool MoveCarried(WorldObject k, Vec3 move)
    {
        Creature? creature = new ObjectRef(k.ObjectTag).IsCreature ? k.Creature : null;
        Vec3 old = creature is not null ? creature.Position : k.Position;
        // The object leaves the grid here and is always added back below, whether it moved or not.
        _world.Grid.Remove(k, old);

        ClipOptions options = default;
        ClipResult clip = _seams.Clip(old, VectorMath.Sum(old, move), false, 0f, options, false);
        // The clip only decides whether the object moves. A carried object moves by the whole
        // move, not to where the clip ended, and a weightless one is never carried.
        bool carry = !clip.EndsInSolid
            && X87.Equal(0.0, _world.WeightOf(k)) == false;
        if (carry && creature is not null)
        {
            // A creature also needs room from the clip's end up to its height, e.g. a height of 64
            // above a clip end at Y 10 is tested up to Y 74.
            Vec3 top = clip.End with { Y = (float)((double)clip.End.Y + creature.Height) };
            carry = !_seams.Clip(clip.End, top, false, 0f, options, false).EndsInSolid;
        }
        // Once 64 objects are remembered, any further object stays where it is. Remembering
        // happens before the position changes, so the saved place is the one to restore.
        if (carry && _moveList.Count < MostCarried)
        {
            Remember(k);
        }
        else
        {
            carry = false;
            move = default;
        }

        if (creature is not null)
        {
            creature.Position = VectorMath.Sum(creature.Position, move);
            k.SetCollisionBase(creature.Position);
            _world.Grid.Add(k, creature.Position);
            // Whenever Mount is not -1, Mount is called again after the creature moves.
            if (creature.Mount != -1)
            {
                _seams.Mount(k.Slot, creature.Mount);
            }
            return carry;
        }
        k.Position = VectorMath.Sum(k.Position, move);
        _seams.MoveOnTerrain(k, k.Position);
        k.SetCollisionBase(k.Position);
        _world.Grid.Add(k, k.Position);
        return carry;
    }

    private readonly List<Carried> _moveList;

    /// <summary>
    /// Each object is remembered once per move, so PutBack restores where it stood before it was
    /// first carried.
    /// </summary>
    private void Remember(WorldObject k)
    {
        if (_moveList.Any(e => e.Object == k))
        {
            return;
        }
        Vec3 p = k.Position;
        _moveList.Add(new ObjectRef(k.ObjectTag).IsCreature
            ? new Carried(k, new Vec3(X87.LoadStore(p.X), X87.LoadStore(p.Y), X87.LoadStore(p.Z)),
                k.Creature!.Position)
            : new Carried(k, p, default));
    }

    /// <summary>Put every remembered object back where it was when the turn is refused or the
    /// move fails.</summary>
    private void PutBack()
    {
        // Each object leaves and rejoins the grid under the position it is keyed by: a creature's
        // own position for a creature, else the object's.
        foreach (Carried e in _moveList)
        {
            WorldObject k = e.Object;
            if (new ObjectRef(k.ObjectTag).IsCreature)
            {
                Creature creature = k.Creature!;
                _world.Grid.Remove(k, creature.Position);
                k.Position = e.Position;
                creature.Position = e.CreaturePosition;
                k.SetCollisionBase(creature.Position);
                _world.Grid.Add(k, creature.Position);
                if (creature.Mount != -1)
                {
                    _seams.Mount(k.Slot, creature.Mount);
                }
            }
            else
            {
                _world.Grid.Remove(k, k.Position);
                k.Position = e.Position;
                _seams.MoveOnTerrain(k, k.Position);
                k.SetCollisionBase(k.Position);
                _world.Grid.Add(k, k.Position);
            }
        }
    }

    /// <summary>Where an object stands on a turning object's model, and where it stood in the
    /// world: found by a ray straight down, else by the second ray; null when neither hits.</summary>
    private (Vec3 model, Vec3 hit)? Landing(
        TurningObject t,
        WorldObject k,
        Func<Vec3, Vec3> secondRay)
    {
        // The kind is the tag's top eight bits. 0x20 is handled as a creature, while 0x40 or 8 is
        // handled as an object with no height.
        uint kind = k.ObjectTag >> 24;
        // The mark is set before any refusal, so an object rejected here is not looked at again in
        // this cell.
        k.CarryMark = k;
        float height;
        Vec3 at;
        if ((kind & 0x20) != 0)
        {
            Creature c = k.Creature!;
            // A creature that is not in use, has a DeathState of 3 or more, or has Riding other
            // than -1 is not carried.
            if (c.InUse == 0 || c.DeathState >= 3 || c.Riding != -1)
            {
                return null;
            }
            // Height is turned into model units, so a height of 64 gives 4.
            height = (float)(c.Height * HeightToModel);
            at = c.Position;
        }
        else if ((kind & 0x40) != 0 || (kind & 8u) != 0)
        {
            height = 0f;
            at = k.Position;
        }
        else
        {
            return null;
        }
        Vec3 model = t.ToModel(at);
        Vec3 spot = model;
        t.Model.StopTurning();
        // The first ray goes straight down. A result of -1 gives up at once, any other result of 0
        // or less tries the second ray, and only a positive result counts.
        int hit = t.Model.Hit(ref spot, new Vec3(0, Backwards, 0), height, HitMode);
        if (hit == -1)
        {
            return null;
        }
        if (hit <= 0)
        {
            t.Model.StopTurning();
            hit = t.Model.Hit(ref model, secondRay(model), height, HitMode);
            if (hit <= 0)
            {
                return null;
            }
        }
        // After a downward hit, model is still the object's own point, not where the ray struck;
        // after the second ray it is whatever Hit wrote.
        return (model, at);
    }

    /// <summary>Turn a ship away from the bow corner that left the water, or on in its last
    /// direction when both or neither did.</summary>
    private void TurnAway(TurningObject t, PhysicsFrame frame)
    {
        // away ends as the corner index when exactly one corner is out of water, -2 when both are,
        // and -1 when neither is.
        int away = -1;
        for (int i = 0; i < BowCorners.Length; i++)
        {
            if (BowCorners[i] == 0)
            {
                away = away == -1 ? i : -2;
            }
        }
        // With corner 0 (the mins X side) out the direction is 1, with corner 1 out it is -1, and
        // otherwise the last direction is kept.
        int dir = away switch
        {
            0 => 1,
            1 => -1,
            _ => t.TurnDirection,
        };
        t.TurnDirection = dir;
        // A direction of 0 means no turn; an object made without the ship flag starts at 0.
        if (dir == 0)
        {
            return;
        }
        // At 96 per second a frame of 0.05 gives 4.8 before Chop. A frame of 0.005 gives less than
        // one and is raised to a turn of one.
        int amount = dir > 0
            ? X87.Chop(frame.FrameTime * (double)TurnRate)
            : X87.Chop(frame.FrameTime * (double)TurnRateBack);
        if (dir > 0 && amount < 1)
        {
            amount = 1;
        }
        else if (dir < 0 && amount > -1)
        {
            amount = -1;
        }
        Creature c = t.Body.Creature!;
        // The turn is added to the creature's current angle.
        _seams.TurnCreature(t.Body.Slot, amount + X87.Chop(c.Angle));
    }
}
