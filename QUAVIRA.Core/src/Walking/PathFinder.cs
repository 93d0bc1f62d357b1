/*
 * Works out where each creature should head next over nav-point graphs. Wander picks a fresh goal
 * by a random walk once a creature is close to its old one. PathToTarget sets a goal and calls
 * FindWay, which splits on the areas of mover and goal: TerrainToTerrain or Inside handle a single
 * area, and InteriorToElsewhere or OpenToInterior head first for a link point and then across it.
 * Every route ends in StepAround, where PathAvoidance turns the chosen point into the creature's
 * Way. The searches share _table and _exclusion, set by each entry point, and leave their marks in
 * that table's nodes. Progress between frames lives in each creature's PathState slots: 0 and 1
 * for the interior aim and reached node, 2 and 3 for the open-ground aim and reached node, 4 for a
 * link's far side, 5 for a blocked node being waited on.
 */
using System.Collections.Generic;
using System.Linq;
using QUAVIRA.Core.Camera;
using QUAVIRA.Core.Collision;
using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.PartyMovement;
using QUAVIRA.Core.Physics;
using MoveFlags = QUAVIRA.Core.Physics.MoveFlags;
using QUAVIRA.Core.World;

namespace QUAVIRA.Core.Walking;

/// <summary>
/// Autonomous wandering and the route-finder: the movement each creature wants.
/// A creature wanders over the nav points at random, or finds its way across
/// the map to what it is walking toward. FindWay routes through the nav-point
/// graphs — inside, out of doors, or from one to the other; AStar is the
/// best-first search it uses.
/// </summary>
public class PathFinder
{
    private readonly ObjectWorld _world;
    private readonly IWalkSeams _seams;
    private readonly GameRandom _random;
    private readonly NavTables _nav;
    private readonly PathAvoidance _avoidance;

    /// <summary>
    /// Once FindWay finds nothing, a target whose Way is farther than this (measured level) is
    /// abandoned in PathToTarget.
    /// </summary>
    private const float GiveUpDistance = 16384f;
    /// <summary>
    /// Wander only picks a new goal when the creature is closer than this to its current walk goal;
    /// farther out it keeps walking.
    /// </summary>
    private const float WanderRadius = 1024f;
    /// <summary>
    /// A goal nearer than this on the level with a clear straight line is walked to directly,
    /// without the graph.
    /// </summary>
    private const float NearGoal = 12288f;
    private const float NavReach = 1536f;
    /// <summary>
    /// A Way closer than this (measured level) counts as reached, and StepAround recalculates.
    /// </summary>
    private const float NextReached = 32f;
    private const float WanderWidth = 512f;
    /// <summary>
    /// TraceWander stops once the summed length of its random walk exceeds this.
    /// </summary>
    private const float WanderLimit = 18432f;
    /// <summary>
    /// ClosestTerrainPoint ignores nodes at this distance or farther, and then returns 0.
    /// </summary>
    private const float NearestRange = 131072f;
    /// <summary>
    /// Milliseconds a creature stands before a blocked aim node before Inside drops its route.
    /// </summary>
    private const int StuckWaitMs = 5000;
    private const int LevelTolerance = 768;
    private const int WalkerHeight = 1024;
    private const float WalkerWidth = 384f;
    private const int WanderSpread = 1024;
    /// <summary>
    /// Chosen offsets a flagged creature's goal by _random.Next(WanderSpread) minus this on X and
    /// on Z.
    /// </summary>
    private const int WanderShift = 512;
    /// <summary>
    /// Added to a flagged creature's distance to its aim node, so it counts as arriving 768 units
    /// early.
    /// </summary>
    private const float SlackForFlagged = -768f;
    /// <summary>
    /// PassUp, PassSwim and PassClimb are bits of the low byte of a creature's move flags; Inside
    /// treats a creature with none of them as a walker.
    /// </summary>
    private const byte PassUp = 32;
    private const byte PassSwim = 8;
    private const byte PassClimb = 16;
    private const float GroundLift = 128f;
    private const float LinkSearchLimit = 1e+06f;
    /// <summary>
    /// Row that NavLinks.NextRoom takes for open ground in place of a room number.
    /// </summary>
    private const int OpenRow = 16;
    private const float HidingWidth = 512f;

    /// <summary>
    /// The nav table that the searches below work on; RandomInteriorGoal, TerrainToTerrain, Inside
    /// and OutOfSight swap it before searching. Index 0 of each table is a sentinel: a 0 link,
    /// parent or result means none, and node 0's Next is the head of the open list.
    /// </summary>
    private NavTable _table;
    /// <summary>
    /// Read by KindAllowed and MeasuresLikeWalker, so it must be set before any search or distance
    /// test that uses them.
    /// </summary>
    private PathExclusion _exclusion;

    public PathFinder(ObjectWorld world, IWalkSeams seams, GameRandom random,
                      NavTables nav, PathAvoidance avoidance)
    {
        _world = world;
        _seams = seams;
        _random = random;
        _nav = nav;
        _avoidance = avoidance;
        // By default no member reports -1, so PathToTarget keeps the target of a creature that
        // checks its surroundings.
        TalkingTo = _ => 0;
        // A one-node table so that node 0 exists before any real table is chosen.
        _table = new NavTable([new NavNode()]);
    }

    /// <summary>The per-frame values read while walking.</summary>
    public WalkFrame Frame { get; set; }

    /// <summary>The slot a member is talking to; by default zero.</summary>
    public System.Func<int, int> TalkingTo { get; set; }

    /// <summary>The parts of the navigation graph a creature may not use.</summary>
    public PathExclusion ExclusionOf(int slot)
    {
        Creature c = Creature(slot);
        bool hover = (c.Flags & MoveFlags.Hover) != 0;
        bool under = (c.Flags & MoveFlags.HeadUnder) != 0;
        // Hover alone gives band 1, HeadUnder alone 2, both 3, neither 0; any nonzero band marks
        // the creature airborne.
        int heightBand = hover ? (under ? 3 : 1) : (under ? 2 : 0);
        PathExclusion result = PathExclusion.None;
        if (heightBand != 0)
        {
            result = PathExclusion.Airborne;
            if (heightBand == 1)
            {
                // Only band 1 can be a free flier: one with no target, an NPC, or a big flier.
                if (c.Target == -1 || (c.AiFlags & CreatureFlags.Npc) != 0)
                    result |= PathExclusion.FreeFlier;
                if ((c.AiFlags & CreatureFlags.BigFlier) != 0)
                    result |= PathExclusion.FreeFlier;
            }
        }
        // Only slots 6 and up with a type get a kind exclusion. NormalNavPoints without
        // AltNavPoints excludes NormalPoints, neither bit excludes AltKindPoints, and AltNavPoints
        // set excludes neither.
        if (slot >= 6 && c.Type is { } type)
        {
            if ((type.KindFlags & CreatureKind.NormalNavPoints) != 0)
            {
                if ((type.KindFlags & CreatureKind.AltNavPoints) == 0)
                    return result | PathExclusion.NormalPoints;
            }
            else if ((type.KindFlags & CreatureKind.AltNavPoints) == 0)
                return result | PathExclusion.AltKindPoints;
        }
        return result;
    }

    /// <summary>Give a free-standing creature somewhere to walk to next, true
    /// to its own kind and ways.</summary>
    public virtual void Wander(int slot)
    {
        // Only the authoritative side picks wander goals.
        if (!Frame.HereIsAuthority)
            return;
        Creature c = Creature(slot);
        // A creature chasing a target does not wander unless it is an NPC.
        if (c.Target != -1 && (c.AiFlags & CreatureFlags.Npc) == 0)
            return;
        if ((c.AiFlags & CreatureFlags.HeldStill) != 0)
            return;
        CreatureType? kind = c.Type;
        if (kind is not null && ((kind.KindFlags & CreatureKind.Sneaker) != 0
                                 || (kind.KindFlags & CreatureKind.Transforms) != 0
                                 || (kind.KindFlags & CreatureKind.Briefcase) != 0
                                 || (kind.KindFlags2 & CreatureKind2.Droid) != 0))
            return;
        WorldObject obj = Object(slot);
        Vec3 goal = c.WalkGoal;
        bool hovers = (c.Flags & MoveFlags.Hover) != 0;
        bool headUnder = (c.Flags & MoveFlags.HeadUnder) != 0;
        // A walker compares its goal at its own base height, so the WanderRadius test below is on
        // the level.
        if (!hovers && !headUnder)
        {
            Vec3 moved = goal;
            moved.Y = obj.CollisionBase.Y;
            goal = moved;
        }
        else if (hovers && !headUnder)
        {
            // A hovering creature aims at its cruise height (1536 when the type gives none) plus
            // its model lift over the ground. The result is then clamped to no lower than the old
            // goal's Y and no higher than its own base Y.
            int cruise = kind is { CruiseHeight: > 0 } ? kind.CruiseHeight : 1536;
            goal = _seams.Ground.AdjustBase(goal, X87.Chop((double)cruise + obj.ModelLift));
            if (goal.Y < c.WalkGoal.Y)
            {
                Vec3 moved = goal;
                moved.Y = c.WalkGoal.Y;
                goal = moved;
            }
            if (goal.Y > obj.CollisionBase.Y)
            {
                Vec3 moved = goal;
                moved.Y = obj.CollisionBase.Y;
                goal = moved;
            }
        }
        // Still far from the current goal: keep walking and leave the route alone.
        if (PartyOrders.Distance(obj.CollisionBase, goal) >= WanderRadius)
            return;
        // Set before the random walk because KindAllowed filters nodes by it.
        _exclusion = ExclusionOf(slot);
        bool found = false;
        // Inside a room the room's graph is tried first; open-ground nodes are the fallback when
        // that gives no goal.
        int area = _seams.AreaAt(obj.CollisionBase);
        if (area != -1)
            found = RandomInteriorGoal(obj.CollisionBase, ref goal, area);
        if (!found && _nav.Terrain is { } terrain && terrain.Count > 0)
            found = RandomTerrainGoal(obj.CollisionBase, ref goal, terrain);
        if (found)
        {
            c.WalkGoal = goal;
        }
        // Whether or not a new goal was found, the route is reset and the seams are told it was
        // dropped; WalkGoal only changes when one was found.
        c.PathCost = 0;
        System.Array.Clear(c.PathState);
        _seams.PathDropped(slot);
    }

    private bool RandomInteriorGoal(Vec3 from, ref Vec3 goal, int area)
    {
        if (!_nav.Areas.TryGetValue(area, out NavTable? table))
            return false;
        _table = table;
        int start = _seams.NavPointAt(area, from);
        // NavPointAt gives 0 when no nav point covers the position.
        return start != 0 && TakeWander(start, ref goal);
    }

    private bool RandomTerrainGoal(Vec3 from, ref Vec3 goal, NavTable terrain)
    {
        _table = terrain;
        int start = ClosestTerrainPoint(from);
        return start != 0 && TakeWander(start, ref goal);
    }

    private bool TakeWander(int point, ref Vec3 goal)
    {
        int end = TraceWander(point, WanderWidth);
        if (end == 0)
            return false;
        goal = _table.Nodes[end].Position;
        return true;
    }

    /// <summary>A random walk over unvisited, open nav points until the way
    /// walked grows past the wander limit or there is nowhere left to go.</summary>
    private int TraceWander(int start, float width)
    {
        NavNode[] nn = _table.Nodes;
        // Clears earlier search marks so Closed means visited by this walk only.
        ClearSearch();
        // Water nodes are only entered when the walk starts on water.
        bool starterWater = (nn[start].Flags & NavFlags.Water) != 0;
        if ((nn[start].Flags & NavFlags.Blocked) != 0)
            return 0;
        float walked = 0f;
        // The start is closed so the walk never comes back to it.
        nn[start].Flags |= NavFlags.Closed;
        int node = start;
        System.Span<int> choices = stackalloc int[7];
        int count;
        do
        {
            int previous = node;
            count = 0;
            // Links fill from slot 0, and the first 0 ends the list, so there are at most six
            // neighbours.
            for (int j = 0; j < 6; j++)
            {
                int other = nn[node].Links[j];
                if (other == 0)
                    break;
                NavFlags flags = nn[other].Flags;
                if ((flags & (NavFlags.Blocked | NavFlags.NoWander | NavFlags.NoRoute)) != 0 || !KindAllowed(flags))
                    continue;
                if ((flags & NavFlags.Water) != 0 && !starterWater)
                    continue;
                // Every usable neighbour is closed as soon as it is listed, even if not picked, so
                // no point offered once is offered again.
                if (WideEnough(other, width) && (flags & NavFlags.Closed) == 0)
                {
                    nn[other].Flags |= NavFlags.Closed;
                    choices[count++] = other;
                }
            }
            if (count > 0)
            {
                // Uniform pick among the offered neighbours. The distance walked grows by the 3D
                // step length, and the walk ends once it passes WanderLimit.
                node = choices[_random.Next(count)];
                walked = (float)(Dist(previous, node) + walked);
                if (walked > WanderLimit)
                    return node;
            }
        } while (count > 0);
        // A dead end ends the walk where it stands; a start with no usable neighbour returns the
        // start itself.
        return node;
    }

    private bool WideEnough(int point, float width)
    {
        float radius = _table.Nodes[point].Radius;
        // A radius of 0 means no limit; otherwise the radius must be at least the width. Radius
        // 400 fails width 512, radius 512 passes.
        return radius == 0f || !(radius < width);
    }

    private bool KindAllowed(NavFlags flags)
    {
        // A node with the AltKind flag is barred by AltKindPoints, any other node by NormalPoints.
        if ((flags & NavFlags.AltKind) == 0)
            return (_exclusion & PathExclusion.NormalPoints) == 0;
        return (_exclusion & PathExclusion.AltKindPoints) == 0;
    }

    /// <summary>Make a slot walk toward an object. <paramref name="other"/> is
    /// the creature whose flags decide whether a spot by the target is set.</summary>
    public virtual void PathToTarget(int slot, int other, int target)
    {
        Creature c = Creature(slot);
        WorldObject obj = Object(slot);
        // A creature that checks its surroundings drops its target when its member talks to slot
        // -1; an NPC always drops it.
        if ((c.AiFlags & CreatureFlags.ChecksSurroundings) != 0 && TalkingTo(slot) == -1)
            target = -1;
        if ((c.AiFlags & CreatureFlags.Npc) != 0)
            target = -1;
        // With no target the path aims at the walk goal with no goal radius.
        if (target == -1)
        {
            c.PathGoal = c.WalkGoal;
            c.GoalRadius = 0f;
        }
        else
        {
            // When the other creature has not lost sight, the creature steers at its own base and
            // no route is searched.
            if (!SetRadiusSpot(c, Creature(other), Object(target)))
            {
                c.SteerPoint = obj.CollisionBase;
                return;
            }
            c.PathGoal = c.RadiusDest;
            c.GoalRadius = Object(target).ModelRadius;
        }
        // A result of 0 means nowhere to go. PathCost is set to 500, and a Way farther than
        // GiveUpDistance on the level ends the chase: target cleared, walk goal set to the
        // creature's own base.
        if (FindWay(obj, c, ExclusionOf(slot)) == 0)
        {
            Vec3 way = c.Way;
            way.Y = obj.CollisionBase.Y;
            c.PathCost = 500;
            if (PartyOrders.Distance(obj.CollisionBase, way) > GiveUpDistance)
            {
                c.Target = -1;
                c.TargetFlag = 0;
                c.WalkGoal = obj.CollisionBase;
                System.Array.Clear(c.PathState);
                _seams.PathDropped(slot);
            }
        }
        // For the steered member with an order, a Way more than 256 from the goal is replaced by
        // the goal itself.
        if (slot == Frame.SteeredMember)
        {
            if (Frame.SteeredHasOrder && PartyOrders.Distance(c.Way, c.PathGoal) > 256f)
                c.Way = c.PathGoal;
        }
        c.SteerPoint = c.Way;
    }

    /// <summary>Set the spot by the target a creature walks to; a hovering
    /// creature aims a little below the target's lift.</summary>
    private bool SetRadiusSpot(Creature c, Creature other, WorldObject target)
    {
        if ((other.AiFlags & CreatureFlags.LostSight) == 0)
            return false;
        c.RadiusDest = target.CollisionBase;
        if ((c.Flags & MoveFlags.Hover) != 0)
        {
            Vec3 dest = c.RadiusDest;
            // A hovering creature aims at the target's base plus its lift less GroundLift: base Y
            // 1000 and lift 600 give 1472.
            dest.Y = (float)((double)target.ModelLift - GroundLift + c.RadiusDest.Y);
            c.RadiusDest = dest;
        }
        return true;
    }

    /// <summary>Reset the per-instance pathing state (no flags excluded).</summary>
    public void BuiltEntry() => _exclusion = PathExclusion.None;

    /// <summary>
    /// Find a way from a mover's place to a path creature's goal, through the
    /// nav-point graphs: inside, out of doors, or from one to the other. Returns
    /// 1 when there is a direction to walk, 0 when there is nowhere to go.
    /// </summary>
    public virtual int FindWay(WorldObject mover, Creature path, PathExclusion exclusion)
    {
        _exclusion = exclusion;
        // Slot 4 holds the far side of a link; it is cleared so a stale link is not reused.
        path.PathState[4] = 0;
        int startArea = _seams.AreaAt(mover.CollisionBase);
        int goalArea = _seams.AreaAt(path.PathGoal);
        // Area -1 is open ground, so equal areas are either both outdoors or the same room.
        if (startArea == goalArea)
        {
            if (goalArea == -1)
            {
                int t = TerrainToTerrain(mover, path);
                if (t == 0)
                    path.Way = path.PathGoal;
                return t;
            }
            // Inside returns 2 when the goal itself is in sight, and the mover then steps straight
            // at it; on 0 the Way is the goal.
            int i = Inside(mover, path, goalArea);
            if (i == 2)
                i = StepAround(mover, path, goalArea);
            else if (i == 0)
                path.Way = path.PathGoal;
            return i;
        }
        // Different areas: a start in a room goes to InteriorToElsewhere, a start on open ground
        // to OpenToInterior.
        return startArea != -1
            ? InteriorToElsewhere(mover, path, startArea, goalArea)
            : OpenToInterior(mover, path, goalArea);
    }

    private NavLink FindRoomLink(int room, int goalArea, WorldObject mover, Creature path)
    {
        NavLinks links = _nav.Links;
        // NextRoom gives the room after this one toward the goal area, or -1 when the next step is
        // open ground.
        int nextRoom = links.NextRoom(Frame.Spoke, room, goalArea == -1 ? OpenRow : goalArea);
        float nearest = LinkSearchLimit;
        int here = 0;
        int there = 0;
        // Leaving to open ground, the exit whose outside point is nearest the final goal wins.
        if (nextRoom == -1)
        {
            NavNode[] terrain = _nav.Terrain!.Nodes;
            foreach (OpenLink link in links.ToOpen)
            {
                if (link.Room == room
                    && Nearer(PartyOrders.Distance(terrain[link.OpenPoint].Position, path.PathGoal), ref nearest))
                {
                    here = link.RoomPoint;
                    there = link.OpenPoint;
                }
            }
        }
        else if (_nav.Areas.TryGetValue(room, out NavTable? roomTable))
        {
            NavNode[] from = roomTable.Nodes;
            foreach (RoomLink link in links.BetweenRooms)
            {
                if (link.RoomA == room && link.RoomB == nextRoom
                    && Nearer(PartyOrders.Distance(from[link.PointA].Position, mover.CollisionBase), ref nearest))
                {
                    here = link.PointA;
                    there = link.PointB;
                }
            }
        }
        return new NavLink(here, there, nextRoom);
    }

    private NavLink FindOpenLink(int goalArea, WorldObject mover)
    {
        NavNode[] terrain = _nav.Terrain!.Nodes;
        NavLinks links = _nav.Links;
        // Here is the terrain-side point and There the room-side point, the reverse of
        // FindRoomLink's open-ground case.
        int nextRoom = links.NextRoom(Frame.Spoke, OpenRow, goalArea);
        float nearest = LinkSearchLimit;
        int here = 0;
        int there = 0;
        foreach (OpenLink link in links.ToOpen)
        {
            if (link.Room == nextRoom
                && Nearer(PartyOrders.Distance(terrain[link.OpenPoint].Position, mover.CollisionBase), ref nearest))
            {
                here = link.OpenPoint;
                there = link.RoomPoint;
            }
        }
        return new NavLink(here, there, nextRoom);
    }

    /// <summary>
    /// Here is the point on the mover's side, There the point across the link, NextRoom the area
    /// entered, with -1 for open ground.
    /// </summary>
    private readonly record struct NavLink(int Here, int There, int NextRoom);

    /// <summary>
    /// Updates best only when X87.Below holds for the new distance, so on a tie the first link
    /// found is kept.
    /// </summary>
    private static bool Nearer(float distance, ref float best)
    {
        if (X87.Below(distance, best))
        {
            best = distance;
            return true;
        }
        return false;
    }

    private bool WalksStraight(WorldObject mover, Creature path)
    {
        Vec3 here = mover.CollisionBase;
        Vec3 goal = path.PathGoal;
        goal.Y = here.Y;
        // True for a goal closer than NearGoal on the level with no blocked flag on the straight
        // line; such a move skips the graph entirely.
        return X87.BitsBelow(PartyOrders.Distance(here, goal), NearGoal)
               && (_seams.StraightLineFlags(here, path.PathGoal) & StraightLine.Blocked) == 0;
    }

    /// <summary>True once a mover stands where its node leads it to; a free
    /// flier is measured in the open plane.</summary>
    private bool AtPoint(WorldObject mover, Vec3 point)
    {
        if (MeasuresLikeWalker())
        {
            Vec3 flat = point;
            flat.Y = mover.CollisionBase.Y;
            point = flat;
        }
        // The mover has reached the point when it lies within its own model radius.
        return X87.BelowOrEqual(PartyOrders.Distance(mover.CollisionBase, point), mover.ModelRadius);
    }

    private int InteriorToElsewhere(WorldObject mover, Creature path, int room, int goalArea)
    {
        // Close and clear: step straight at the goal with area -1, so no room visibility test
        // applies.
        if (WalksStraight(mover, path))
            return StepAround(mover, path, -1);
        NavLink link = FindRoomLink(room, goalArea, mover, path);
        if (link.Here == 0)
            return 0;
        short[] state = path.PathState;
        NavNode[] here = _nav.Areas[room].Nodes;
        NavNode[] next = link.NextRoom == -1 ? _nav.Terrain!.Nodes : _nav.Areas[link.NextRoom].Nodes;
        // The original goal is saved in steer and put back at the end; PathGoal meanwhile holds
        // the door or the far-side point that Inside and StepAround work toward.
        state[4] = (short)link.There;
        Vec3 steer = path.PathGoal;
        Vec3 from = here[link.Here].Position;
        Vec3 to = next[link.There].Position;
        // Slot 3 records standing on the near door point.
        if (AtPoint(mover, from))
            state[3] = (short)link.Here;
        int r;
        // Slot 1 equal to the door means the door was reached. Toward another room this returns 0;
        // toward open ground it walks at the outside point.
        if (state[1] == link.Here)
        {
            if (link.NextRoom != -1)
                return 0;
            path.PathGoal = to;
            r = StepAround(mover, path, room);
        }
        else if (state[0] == link.Here)
        {
            // Heading for the door: once there, mark it reached in slot 1 and aim across; until
            // then keep aiming at the door.
            if (AtPoint(mover, from))
            {
                state[1] = (short)link.Here;
                path.PathGoal = to;
            }
            else
                path.PathGoal = from;
            r = StepAround(mover, path, room);
        }
        else
        {
            // Not yet heading for the door: route through the room to it. When Inside reports it
            // in sight, slot 0 takes the door point and the mover steps toward it.
            path.PathGoal = from;
            r = Inside(mover, path, room);
            if (r == 2)
            {
                if (state[1] == link.Here)
                    path.PathGoal = to;
                else
                {
                    state[0] = (short)link.Here;
                    path.PathGoal = from;
                }
                r = StepAround(mover, path, room);
            }
            else if (r == 0)
                path.Way = path.PathGoal;
        }
        // Restores the caller's goal so later frames route from the real target.
        path.PathGoal = steer;
        return r;
    }

    private int OpenToInterior(WorldObject mover, Creature path, int goalArea)
    {
        if (WalksStraight(mover, path))
            return StepAround(mover, path, -1);
        NavLink link = FindOpenLink(goalArea, mover);
        if (link.Here == 0)
            return 0;
        // A link out of open ground must lead into a room; -1 here raises an exception.
        if (link.NextRoom == -1)
            throw new System.InvalidOperationException("DEEP6: FindTerrLinkNav NOT IN TERRAIN!");
        if (!_nav.Areas.TryGetValue(link.NextRoom, out NavTable? interior))
            return 0;
        short[] state = path.PathState;
        state[4] = (short)link.There;
        Vec3 steer = path.PathGoal;
        Vec3 from = _nav.Terrain!.Nodes[link.Here].Position;
        Vec3 to = interior.Nodes[link.There].Position;
        if (AtPoint(mover, from))
            state[3] = (short)link.Here;
        int r;
        // Slot 3 equal to the door means it was reached, and the mover walks to the room-side
        // point.
        if (state[3] == link.Here)
        {
            path.PathGoal = to;
            r = StepAround(mover, path, -1);
        }
        else if (state[2] == link.Here)
        {
            // Slot 2 equal to the door means heading for it: on arrival mark slot 3 and aim
            // inside, otherwise keep aiming at the door.
            if (AtPoint(mover, from))
            {
                state[3] = (short)link.Here;
                path.PathGoal = to;
            }
            else
                path.PathGoal = from;
            r = StepAround(mover, path, -1);
        }
        else
        {
            // Otherwise route over open ground to the door point. TerrainToTerrain may set slot 2
            // to the door, which selects the branch above on a later frame.
            path.PathGoal = from;
            r = TerrainToTerrain(mover, path);
            if (r == 0)
                path.Way = path.PathGoal;
        }
        path.PathGoal = steer;
        return r;
    }

    private int TerrainToTerrain(WorldObject mover, Creature path)
    {
        Vec3 from = mover.CollisionBase;
        // The graph is used for a far goal, or for a near one whose straight line is blocked; a
        // near clear goal drops to StepAround.
        bool straight = true;
        Vec3 here = from;
        Vec3 goal = path.PathGoal;
        goal.Y = from.Y;
        if (PartyOrders.Distance(here, goal) < NearGoal)
            straight = (_seams.StraightLineFlags(from, path.PathGoal) & StraightLine.Blocked) != 0;
        if (straight)
        {
            _table = _nav.Terrain ?? throw new System.InvalidOperationException("DEEP6: PATHAI-t2t TERRNAVPNTS==NULL");
            int nearestHere = ClosestTerrainPoint(from);
            int nearestGoal = ClosestTerrainPoint(path.PathGoal);
            // Slot 2 is the node being walked to and slot 3 the last node reached. Whenever the
            // nearest node is not the last one reached, it becomes the new aim.
            if (path.PathState[2] == 0)
                path.PathState[2] = (short)nearestHere;
            if (nearestHere != path.PathState[3])
                path.PathState[2] = (short)nearestHere;
            int chosen = path.PathState[2];
            if (chosen != path.PathState[3])
            {
                Vec3 at = _table.Nodes[chosen].Position;
                if (MeasuresLikeWalker())
                {
                    Vec3 flat = at;
                    flat.Y = from.Y;
                    at = flat;
                }
                // An aim more than NavReach away (level for walkers and free fliers) is still
                // walked toward; closer counts as reached.
                if (PartyOrders.Distance(from, at) > NavReach)
                    return WalkToward(mover, path, chosen);
            }
            path.PathState[3] = (short)chosen;
            // From the reached node, A* toward the goal's nearest node and step to the first node
            // on the chain. When the search fails, stay with the reached node.
            if (chosen != nearestGoal)
            {
                int search = AStar(chosen, nearestGoal, mover.ModelRadius);
                int node = search != 0 ? ReverseChain(nearestGoal, chosen) : chosen;
                return WalkToward(mover, path, node);
            }
            // Already at the goal's nearest node: clear the aim and step straight at the goal.
            path.PathState[2] = 0;
        }
        return StepAround(mover, path, -1);
    }

    /// <summary>Whether node distances are measured level with the mover, as
    /// for a walker or a free flier.</summary>
    private bool MeasuresLikeWalker()
        => (_exclusion & PathExclusion.Airborne) == 0 || (_exclusion & PathExclusion.FreeFlier) != 0;

    private int WalkToward(WorldObject mover, Creature path, int aim)
    {
        // Records the aim in slot 2 and points PathGoal at that node, which callers may later
        // restore.
        path.PathState[2] = (short)aim;
        path.PathGoal = _table.Nodes[aim].Position;
        return StepAround(mover, path, -1);
    }

    /// <summary>
    /// Reverses the parent chain from goal back to from, so each node's Parent points one step
    /// nearer the goal, and returns the node right after from. For from→a→b→goal it returns a; a
    /// goal with no parent is returned as is.
    /// </summary>
    private int ReverseChain(int goal, int from)
    {
        NavNode[] nn = _table.Nodes;
        int more = goal;
        int next = goal;
        while (true)
        {
            // A parent of 0 ends the walk, so a chain that never meets from stops at the search
            // start.
            int chain = nn[more].Parent;
            if (chain == 0)
                break;
            nn[more].Parent = (ushort)next;
            next = more;
            if (chain == from)
                break;
            more = chain;
        }
        return more;
    }

    private int ClosestTerrainPoint(Vec3 place)
    {
        // Node 0 is the sentinel and is skipped; excluded kinds are skipped too. The strict
        // comparison keeps the lowest index on a tie.
        NavNode[] nodes = (_nav.Terrain ?? throw new System.InvalidOperationException("no terrain nav points")).Nodes;
        int best = 0;
        float bestDist = NearestRange;
        for (int i = 1; i < nodes.Length; i++)
        {
            if (!KindAllowed(nodes[i].Flags))
                continue;
            float d = PartyOrders.Distance(place, nodes[i].Position);
            if (d < bestDist)
            {
                best = i;
                bestDist = d;
            }
        }
        return best;
    }

    private double Dist(int a, int b)
    {
        NavNode[] nn = _table.Nodes;
        Vec3 d = new(nn[a].Position.X - nn[b].Position.X,
                     nn[a].Position.Y - nn[b].Position.Y,
                     nn[a].Position.Z - nn[b].Position.Z);
        return X87.Sqrt(Collision.VectorMath.Dot(d, d));
    }

    private void ClearSearch()
    {
        // keep the navigation bits, drop the search marks
        NavNode[] nn = _table.Nodes;
        // Drops Closed, InOpen and any other bit not listed, on every node except the sentinel.
        const NavFlags Keep = NavFlags.Blocked | NavFlags.Water | NavFlags.AltKind | NavFlags.NoSight
                              | NavFlags.NoWander | NavFlags.NoRoute;
        for (int i = 1; i < nn.Length; i++)
            nn[i].Flags &= Keep;
    }

    /// <summary>Holding-area insertion, cheapest estimate first.</summary>
    private void Enqueue(int point)
    {
        NavNode[] nn = _table.Nodes;
        // Walks the list from node 0 and inserts before the first node with an equal or larger
        // estimate, so a new node goes ahead of earlier ones with the same estimate.
        int before = 0;
        while (true)
        {
            int next = nn[before].Next;
            if (next == 0 || nn[next].Estimate >= nn[point].Estimate)
            {
                nn[point].Next = (ushort)next;
                nn[before].Next = (ushort)point;
                nn[point].Flags |= NavFlags.InOpen;
                return;
            }
            before = next;
        }
    }

    /// <summary>
    /// A* across the current table — cost, estimate and which neighbour each
    /// point came through, with the chain walked back by the caller. Returns 1
    /// on reaching <paramref name="goal"/>, 0 when the holding area empties
    /// first.
    /// </summary>
    public int AStar(int start, int goal, float radius)
    {
        const NavFlags LeaveOpen = NavFlags.Blocked | NavFlags.Water | NavFlags.AltKind | NavFlags.NoSight
                                   | NavFlags.NoWander | NavFlags.NoRoute | NavFlags.Closed;
        const NavFlags Reopen = NavFlags.Blocked | NavFlags.Water | NavFlags.AltKind | NavFlags.NoSight
                                | NavFlags.NoWander | NavFlags.NoRoute | NavFlags.InOpen;

        NavNode[] nn = _table.Nodes;
        ClearSearch();
        // As in TraceWander, water is only crossed when the search starts on water.
        bool starterWater = (nn[start].Flags & NavFlags.Water) != 0;
        nn[start].Cost = 0f;
        // The straight-line distance to the goal is the estimate; with 3D distances as edge costs
        // it never exceeds the true remaining cost.
        nn[start].Estimate = (float)Dist(start, goal);
        nn[start].Parent = 0;
        // Empties the open list before the start is queued.
        nn[0].Next = 0;
        Enqueue(start);
        while (true)
        {
            // Pops the cheapest estimate. The LeaveOpen mask clears InOpen but keeps Closed.
            int node = nn[0].Next;
            nn[0].Next = nn[node].Next;
            nn[node].Flags &= LeaveOpen;
            // An empty list pops the sentinel, so the search reports failure.
            if (node == 0)
                return 0;
            // The goal ends the search when it is popped, not when first reached, so its chain is
            // the cheapest found.
            if (node == goal)
                return 1;
            for (int j = 0; j < 6; j++)
            {
                int other = nn[node].Links[j];
                if (other == 0)
                    break;
                NavFlags flags = nn[other].Flags;
                if (!KindAllowed(flags))
                    continue;
                if ((flags & NavFlags.Water) != 0 && !starterWater)
                    continue;
                // Only kind, water and width limit expansion here. Width follows the same rule as
                // WideEnough, with the mover's radius.
                if (nn[other].Radius != 0f && nn[other].Radius < radius)
                    continue;
                float cost = (float)(Dist(node, other) + nn[node].Cost);
                // A node already open or closed is only updated when the new cost is strictly
                // lower.
                if ((flags & (NavFlags.InOpen | NavFlags.Closed)) != 0 && nn[other].Cost <= cost)
                    continue;
                nn[other].Parent = (ushort)node;
                nn[other].Cost = cost;
                nn[other].Estimate = (float)(Dist(other, goal) + cost);
                // Clears Closed so a cheaper way can reopen a visited node; a node still in the
                // list is not queued again.
                nn[other].Flags &= Reopen;
                if ((nn[other].Flags & NavFlags.InOpen) == 0)
                    Enqueue(other);
            }
            nn[node].Flags |= NavFlags.Closed;
        }
    }

    /// <summary>
    /// A mover that is inside, or at a door out of, area <paramref name="area"/>:
    /// walk the nav points between it and where it is going. Returns 2 when the
    /// goal is in sight, 0 when it must wait or has no point to walk from.
    /// </summary>
    private int Inside(WorldObject mover, Creature path, int area)
    {
        // The creature measured is the mover's own, found through its object tag, not necessarily
        // the path creature.
        int index = new ObjectRef(mover.ObjectTag).Index;
        Creature c = Creature(index);
        bool flagged = (c.AiFlags & CreatureFlags.FrameOnly) != 0;

        // a creature with none of the pass bits measures from at least walker height
        Vec3 pos = mover.CollisionBase;
        float width = mover.ModelRadius;
        float height = mover.ModelLift;
        byte moveFlags = (byte)c.Flags;
        // A walker's eye point is at least WalkerHeight above its position. Base Y 1200 over
        // position Y 1000 gives cap 1024 and pos.Y 2024, with height and width raised to at least
        // 1024 and 384.
        bool stepping = (moveFlags & PassUp) == 0 && (moveFlags & PassSwim) == 0 && (moveFlags & PassClimb) == 0;
        if (stepping)
        {
            int cap = X87.Chop((double)pos.Y - c.Position.Y);
            if (cap < WalkerHeight)
                cap = WalkerHeight;
            if (height < cap)
                height = cap;
            if (width < WalkerWidth)
                width = WalkerWidth;
            Vec3 high = pos;
            high.Y = (float)((double)cap + c.Position.Y);
            pos = high;
        }

        _table = _nav.Areas.GetValueOrDefault(area) ?? throw new System.InvalidOperationException("DEEP6: PATHAI-i2i BSP->NAVPNTS==NULL");
        NavNode[] nn = _table.Nodes;
        short[] state = path.PathState;
        // An aim index outside 1 to the table length is dropped, which also resets slot 0 to 0.
        if (state[0] < 1 || state[0] >= nn.Length)
            DropRoute(path);
        if (state[0] != 0)
        {
            NavFlags aimed = nn[state[0]].Flags;
            if ((aimed & NavFlags.Blocked) != 0)
            {
                if (!flagged)
                {
                    // A creature that is not flagged waits on a blocked aim. The first frame
                    // records it in slot 5 and sets a 5000 ms wait; later frames count FrameMs
                    // down while it stands still. When the wait is no longer than one frame the
                    // route is dropped, and the method returns 0 in each case.
                    if (state[0] == state[5])
                    {
                        if (path.PathWait <= Frame.FrameMs)
                            DropRoute(path);
                        else
                        {
                            path.PathWait -= Frame.FrameMs;
                            path.PathGoal = mover.CollisionBase;
                        }
                        return 0;
                    }
                    path.PathWait = StuckWaitMs;
                    state[5] = state[0];
                    path.PathGoal = mover.CollisionBase;
                    return 0;
                }
                // A flagged creature drops its route at once and plans again below.
                DropRoute(path);
            }
            else
            {
                // From an aim node that allows sight, a goal visible and level ends graph walking:
                // return 2 so the caller steps straight to it.
                if ((aimed & (NavFlags.NoSight | NavFlags.NoWander)) == 0
                    && _seams.CanSeeThrough(area, pos, path.PathGoal)
                    && Level(pos, height, path.PathGoal))
                {
                    DropRoute(path);
                    return 2;
                }
                // An unflagged creature that can no longer see its aim node drops the route and
                // plans again.
                if (!flagged && !_seams.CanSeeOpen(area, pos, nn[state[0]].Position))
                    DropRoute(path);
            }
        }
        // With no route, a goal in open sight and level is walked to directly.
        if (state[0] == 0 && _seams.CanSeeOpen(area, pos, path.PathGoal) && Level(pos, height, path.PathGoal))
        {
            DropRoute(path);
            return 2;
        }
        // No nav point under the mover falls back to the current aim, and with no aim there is
        // nothing to walk from.
        int nowNode = _seams.NavPointAt(area, pos);
        if (nowNode == 0)
        {
            if (state[0] == 0)
                return 0;
            nowNode = state[0];
        }
        // A goal with no nav point is treated as the aim or the current node, which ends in a
        // return of 2 below.
        int goalNode = _seams.NavPointAt(area, path.PathGoal);
        if (goalNode == 0)
            goalNode = state[0] != 0 ? state[0] : nowNode;
        // A fresh route starts at the current node or the next one on the route, and nothing
        // counts as reached yet.
        if (state[0] == 0)
        {
            nowNode = ChooseFirstPoint(mover, pos, height, area, nowNode, goalNode, flagged);
            state[1] = 0;
            state[0] = (short)nowNode;
        }
        int aim = state[0];
        // Not yet at the aim: measure to it level for walkers and free fliers. A flagged creature
        // subtracts 768, floored at 0, so at width 384 a distance of 1000 becomes 232 and counts
        // as reached.
        if (aim != state[1])
        {
            Vec3 at = nn[aim].Position;
            if (MeasuresLikeWalker())
            {
                Vec3 flat = at;
                flat.Y = pos.Y;
                at = flat;
            }
            float distance = PartyOrders.Distance(pos, at);
            if (flagged)
            {
                distance = (float)(distance + (double)SlackForFlagged);
                if (distance < 0f)
                    distance = 0f;
            }
            if (distance > width)
            {
                int pick = aim;
                return Chosen(mover, path, area, pick, flagged);
            }
        }
        // The aim is reached; at the goal's node the goal is in sight, so return 2.
        state[1] = (short)aim;
        if (aim == goalNode)
        {
            DropRoute(path);
            return 2;
        }
        int node;
        // The next node toward the goal. An unflagged creature that cannot see it keeps its
        // current aim instead.
        if (AStar(aim, goalNode, mover.ModelRadius) != 0)
        {
            node = ReverseChain(goalNode, aim);
            if (!flagged && !_seams.CanSeeOpen(area, pos, nn[node].Position))
                node = state[0];
        }
        else
            node = aim;
        return Chosen(mover, path, area, node, flagged);
    }

    private int Chosen(WorldObject mover, Creature path, int area, int aim, bool flagged)
    {
        // Slot 0 holds the node now aimed at, and PathGoal its position.
        path.PathState[0] = (short)aim;
        path.PathGoal = _table.Nodes[aim].Position;
        // A flagged creature jitters its goal on X and Z, keeping the shifted point only where the
        // seams report it open.
        if (flagged)
        {
            Vec3 perturbed = path.PathGoal;
            perturbed = perturbed with { X = (float)((double)(_random.Next(WanderSpread) - WanderShift) + perturbed.X) };
            perturbed = perturbed with { Z = (float)((double)(_random.Next(WanderSpread) - WanderShift) + perturbed.Z) };
            if (_seams.IsOpen(area, perturbed))
                path.PathGoal = perturbed;
        }
        return StepAround(mover, path, area);
    }

    /// <summary>Keep the current node, or take the next one on the route when
    /// it can be seen, is nearer than from the current node, and stands
    /// level.</summary>
    private int ChooseFirstPoint(WorldObject mover, Vec3 pos, float height, int area,
                                 int cur, int goal, bool flagged)
    {
        NavNode[] nn = _table.Nodes;
        // The current node is kept for a flagged creature, at the goal, on a no-sight or no-wander
        // node, or when no route exists.
        if (flagged || cur == goal
            || (nn[cur].Flags & (NavFlags.NoSight | NavFlags.NoWander)) != 0
            || AStar(cur, goal, mover.ModelRadius) == 0)
            return cur;
        int next = ReverseChain(goal, cur);
        if ((nn[next].Flags & NavFlags.Blocked) != 0
            || !_seams.CanSeeThrough(area, pos, nn[next].Position))
            return cur;
        float toNext = PartyOrders.Distance(pos, nn[next].Position);
        float toCur = PartyOrders.Distance(nn[cur].Position, nn[next].Position);
        // The next node replaces the current one when the mover is nearer to it than the current
        // node is. With next 600 away from the mover and 900 from the current node, the current
        // node is skipped, provided the next is level.
        if (!(toNext < toCur) || !Level(pos, height, nn[next].Position))
            return cur;
        return next;
    }
    /// <summary>
    /// Airborne creatures are always level. Others compare pos.Y less height plus WalkerHeight with
    /// the goal's Y: 2024 − 1024 + 1024 against 1500 differs by 524, within 768.
    /// </summary>
    private bool Level(Vec3 pos, float height, Vec3 goal)
    {
        return (_exclusion & PathExclusion.Airborne) != 0
               || X87.Abs((double)pos.Y - height + WalkerHeight - goal.Y) <= LevelTolerance;
    }

    /// <summary>
    /// Clears the interior aim, the reached mark and the blocked wait, but leaves slots 2 to 4 for
    /// the open-ground and link logic.
    /// </summary>
    private static void DropRoute(Creature path)
    {
        path.PathState[1] = 0;
        path.PathState[5] = 0;
        path.PathWait = 0;
        path.PathState[0] = 0;
    }

    /// <summary>Decide the next heading — straight at the goal when nothing
    /// blocks, around the nearest blocker otherwise.</summary>
    private int StepAround(WorldObject mover, Creature path, int area)
    {
        bool goalMoved = false;
        Vec3 d = Collision.VectorMath.Delta(path.LastGoal, path.PathGoal);
        // A goal that moved at all, or a changed goal radius, is remembered and forces a new
        // avoidance calculation below.
        if ((float)X87.Sqrt(Collision.VectorMath.Dot(d, d)) != 0f || path.GoalRadius != path.LastGoalRadius)
        {
            path.LastGoal = path.PathGoal;
            path.LastGoalRadius = path.GoalRadius;
            goalMoved = true;
        }
        // Gathers objects toward the goal and wall blocks for this spoke, then finds the nearest
        // blocker; -1 means no wall.
        _avoidance.CollectObstacles(mover, path.PathGoal);
        _avoidance.CollectWallBlocks(mover, Frame.Spoke);
        int hitWall = _avoidance.FindNearest(mover, path.PathGoal, out WorldObject? hit);
        _avoidance.WallBlocker = hitWall;
        Vec3 pos = mover.CollisionBase;
        // Nothing in the way: the Way becomes the goal. Outdoors that is final; indoors it also
        // needs sight of the goal clipped to the room.
        if (hit is null && hitWall == -1)
        {
            path.Way = path.PathGoal;
            if (area < 0)
                return 1;
            if (_seams.CanSeeOpen(area, pos, _seams.ClipToBounds(area, pos, path.PathGoal)))
                return 1;
        }
        // The current Way is kept unless the goal moved, the Way is reached within NextReached,
        // something blocks it, or indoors it is out of sight; any of these recalculates.
        if (goalMoved)
            return Recalculate(mover, path, hit, area);
        Vec3 here = pos;
        Vec3 way = path.Way;
        way.Y = pos.Y;
        if (PartyOrders.Distance(here, way) < NextReached)
            return Recalculate(mover, path, hit, area);
        int wayWall = _avoidance.FindNearest(mover, path.Way, out WorldObject? wayHit);
        if (wayHit != null || wayWall != -1)
            return Recalculate(mover, path, hit, area);
        if (area >= 0 && !_seams.CanSeeOpen(area, pos, _seams.ClipToBounds(area, pos, path.Way)))
            return Recalculate(mover, path, hit, area);
        return 1;
    }

    /// <summary>
    /// PathAvoidance.Calculate decides the Way; its success maps to 1 and its failure to 0.
    /// </summary>
    private int Recalculate(WorldObject mover, Creature path, WorldObject? hit, int area)
        => _avoidance.Calculate(mover, path, hit, area) ? 1 : 0;

    /// <summary>
    /// A slot indexes the world's creature objects; the creature on the object is taken as present.
    /// </summary>
    private Creature Creature(int slot) => Object(slot).Creature!;

    private WorldObject Object(int slot) => _world.CreatureObjects[slot];

    /// <summary>
    /// The position of the cheapest-reached nav point in the area that the
    /// <paramref name="hidden"/> test accepts, found beside another such point;
    /// null when there is none.
    /// </summary>
    public Vec3? OutOfSight(int area, Vec3 from, System.Func<Vec3, bool> hidden)
    {
        // Clears the exclusion so the hiding search allows every kind of point.
        _exclusion = PathExclusion.None;
        if (!_nav.Areas.TryGetValue(area, out NavTable? t))
            return null;
        _table = t;
        int startNode = _seams.NavPointAt(area, from);
        // No nav point at the start position means no result.
        int goalNode = startNode == 0 ? 0 : TraceOutOfSight(startNode, HidingWidth, hidden);
        return goalNode != 0 ? _table.Nodes[goalNode].Position : null;
    }

    private int TraceOutOfSight(int start, float width, System.Func<Vec3, bool> hidden)
    {
        NavNode[] nn = _table.Nodes;
        ClearSearch();
        // Uniform-cost search: the estimate equals the cost, so nodes pop in order of distance
        // walked from the start.
        nn[start].Cost = 0f;
        nn[start].Estimate = 0f;
        nn[start].Parent = 0;
        nn[0].Next = 0;
        Enqueue(start);
        while (true)
        {
            int node = nn[0].Next;
            nn[0].Next = nn[node].Next;
            nn[node].Flags &= NavFlags.Blocked | NavFlags.Water | NavFlags.AltKind | NavFlags.NoSight
                              | NavFlags.NoWander | NavFlags.NoRoute | NavFlags.Closed;
            if (node == 0)
                return 0;
            // On popping a hidden node, the first linked neighbour that is open, wide enough and
            // also hidden is the answer, so the result lies beside another hidden point. A hidden
            // node with no such neighbour is only expanded.
            if (hidden(nn[node].Position))
            {
                foreach (ushort other in nn[node].Links.TakeWhile(l => l != 0))
                    if (OpenAndWide(other, width) && hidden(nn[other].Position))
                        return other;
            }
            // Expansion follows AStar's update rule but filters with OpenAndWide, which turns away
            // water, blocked, no-wander and no-route nodes.
            foreach (ushort other in nn[node].Links.TakeWhile(l => l != 0))
            {
                if (!OpenAndWide(other, width))
                    continue;
                float cost = (float)(Dist(node, other) + nn[node].Cost);
                if ((nn[other].Flags & (NavFlags.InOpen | NavFlags.Closed)) != 0 && nn[other].Cost <= cost)
                    continue;
                nn[other].Cost = cost;
                nn[other].Estimate = cost;
                nn[other].Parent = (ushort)node;
                nn[other].Flags &= NavFlags.Blocked | NavFlags.Water | NavFlags.AltKind | NavFlags.NoSight
                                   | NavFlags.NoWander | NavFlags.NoRoute | NavFlags.InOpen;
                if ((nn[other].Flags & NavFlags.InOpen) == 0)
                    Enqueue(other);
            }
            nn[node].Flags |= NavFlags.Closed;
        }
    }

    /// <summary>A node a creature can be on with room for one of this width;
    /// a zero radius means no limit.</summary>
    private bool OpenAndWide(int point, float width)
    {
        NavNode node = _table.Nodes[point];
        // Unlike AStar's filter, this turns away water and blocked, no-wander and no-route nodes
        // outright; a zero radius passes any width.
        return (node.Flags & (NavFlags.Blocked | NavFlags.Water | NavFlags.NoWander | NavFlags.NoRoute)) == 0
               && (node.Radius == 0f || node.Radius >= width);
    }
}
