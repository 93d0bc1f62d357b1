using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.Physics;
using QUAVIRA.Core.World;

namespace QUAVIRA.Core.Encounters;

/// <summary>
/// The random-encounter director: the timer that rolls for a creature to appear near
/// one of the party and the placing of its group into the world. Timed rolls and direct
/// spawns are separate entry points.
/// </summary>
public sealed class RandomEncounters
{
    private readonly CreatureTable _creatures;
    private readonly ObjectWorld _world;
    private readonly Func<QUAVIRA.Core.Physics.TerrainTiles?> _terrain;
    private readonly QUAVIRA.Core.Characters.Party _party;
    private readonly QUAVIRA.Core.Characters.CharacterSheet _sheet;
    private readonly EncounterTables _tables;
    private readonly EncounterState _state;
    private readonly QUAVIRA.Core.Fight.ConjureState _conjure;
    private readonly TrigTables _trig;
    private readonly QUAVIRA.Core.Fight.Damage _damage;
    private readonly GameRandom _random;
    private readonly IEncounterSeams _seams;

    public RandomEncounters(CreatureTable table, ObjectWorld world, Func<QUAVIRA.Core.Physics.TerrainTiles?>
        terrain, QUAVIRA.Core.Characters.Party party, QUAVIRA.Core.Characters.CharacterSheet sheet, EncounterTables
        tables, EncounterState state, QUAVIRA.Core.Fight.ConjureState grid, TrigTables trig,
        QUAVIRA.Core.Fight.Damage damage, GameRandom random, IEncounterSeams seams)
    {
        _creatures = table;
        _world = world;
        _terrain = terrain;
        _party = party;
        _sheet = sheet;
        _tables = tables;
        _state = state;
        _conjure = grid;
        _trig = trig;
        _damage = damage;
        _random = random;
        _seams = seams;
    }

    /// <summary>The step headings around the walker's facing, fanning outward.</summary>
    private static ReadOnlySpan<int> Headings => [0, 128, -128, -256, 256, 384, -384, 512];

    /// <summary>The sides of the die a timed encounter is rolled on.</summary>
    private const int Die = 24;

    /// <summary>The roll a random encounter fires on.</summary>
    private const int EncounterFace = 7;

    /// <summary>Creature kind refilled from the spoke tables.</summary>
    private const int AnyKind = -1;

    /// <summary>The creature spawn flag every placed group carries.</summary>
    private const int CreatureFlag = 16;

    /// <summary>The whole spawn lattice: the largest number of cells one encounter can fill.</summary>
    private const int WholeGrid = 25;

    /// <summary>The flag bit cleared from the requested flags before a creature is placed.</summary>
    private const int ClearedFlag = 32;

    /// <summary>The spawn flag cleared when a group is placed around the walker.</summary>
    private const int SearchedFlag = 64;

    /// <summary>The spoke where an encounter places a single creature, and only half the time while open.</summary>
    private const int SpokeSix = 6;

    /// <summary>The step the companion chance falls by with each group placed.</summary>
    private const int CompanionChanceStep = 10;

    /// The number of land tables.
    private const int LandTables = 28;

    /// The variant rows in a land table.
    private const int LandRows = 6;

    /// The variant rows in a water table.
    private const int WaterRows = 4;

    /// The columns in a water table.
    private const int WaterColumns = 3;

    /// The draw below which an encounter is common.
    private const int CommonTier = 60;

    /// <summary>The draw at or above which an encounter is rare.</summary>
    private const int RareTier = 90;

    /// The draw at or above which a preset encounter takes the highest tier.
    private const int PresetHardTier = 70;

    /// A half turn around the circle, for turning to face the party.
    private const int HalfTurn = 512;

    /// A turn around the circle, for wrapping an angle.
    private const int StepMask = 1023;

    /// <summary>The clear space a placed creature needs.</summary>
    private const float Room = 544f;

    /// The distance from the walker at which an outdoor spawn is sought.
    private const double Ring = 18432d;

    /// The least distance a spawn must keep from every party member.
    private const float Apart = 17408f;

    /// Scales an area's tile bounds to world units.
    private const double TileSize = 1024d;

    /// <summary>The chance out of a hundred that a member with the tracking trait names a new spawn.</summary>
    private const int TrackerChance = 25;

    /// The line that warns the Tracker.
    private const int TraitLine = 33;

    /// The line that warns a Scout.
    private const int SkillLine = 34;

    /// Ten percentage points per Scout level, capped at <see cref="MostSkillChance"/>.
    private const int PerLevel = 10;

    /// <summary>The highest Scout detection chance.</summary>
    private const int MostSkillChance = 90;

    private const int SpawnClearedFlag = 32;

    /// The flags a chest's guardian is made with.
    private const int ChestFlags = 16;

    /// <summary>How far above the found point a banished creature is set before it is grounded.</summary>
    private const double BanishLift = 512d;

    /// <summary>The room added to the creature's radius when testing the banish point.</summary>
    private const double BanishMargin = 32d;

    /// <summary>Counts down and rolls the timed encounter around one creature, placing a group when it fires.</summary>
    public void Roll(int mon, bool force, in EncounterFrame frame)
    {
        // Nothing is rolled where the encounter rules are off for this frame or the director is
        // switched off; the countdown does not move either.
        if (!frame.RulesHere || _state.Off != 0)
        {
            return;
        }
        Creature c = _creatures[mon];
        // An unused slot never rolls. In single play a creature with a nonzero death state doesn't
        // roll, but in multiplayer it still does.
        if (c.InUse == 0 || (!frame.MultiPlayer && c.DeathState != 0))
        {
            return;
        }
        // A forced roll skips both the stop-time check and the countdown, and goes straight to the
        // die.
        if (!force)
        {
            if (frame.NpcStopTime != 0)
            {
                return;
            }
            // The countdown only fires once a frame's time reaches what remains. For example, 500
            // ms left and a 16 ms frame leaves 484.
            if (frame.FrameMs < _state.Time)
            {
                _state.Time -= frame.FrameMs;
                return;
            }
        }

        // The timers are refreshed before the reset, so a changed spawn frequency takes effect
        // from this roll on.
        SetTimers();
        // The countdown restarts at the short interval even when the die misses.
        _state.Time = _state.Interval;
        if (_random.Next(Die) != EncounterFace)
        {
            return;
        }

        Vec3 where = default;
        // AnyKind makes Generate draw the kind from the area tables, across the whole lattice.
        Generate(mon, ref where, false, AnyKind, CreatureFlag, WholeGrid, frame);
        // A fired encounter waits the longer next-roll delay instead, for example 240000 ms rather
        // than 10000 at the middle frequency.
        _state.Time = _state.NextRoll;
        // Track reads the names Generate just collected.
        Track();
    }

    /// <summary>Sets the distance, the next-roll delay and the interval from the spawn frequency.</summary>
    private void SetTimers()
    {
        (_state.Distance, _state.NextRoll, _state.Interval) = _state.SpawnFrequency switch
        {
            0 => (12288, 360000, 20000),
            2 => (4096, 180000, 6000),
            _ => (6144, 240000, 10000),
        };
    }

    // Generate: `where` comes back as the centre of the group.
    /// <summary>Places an encounter group around <paramref name="mon"/>, walking the spawn spiral outward.</summary>
    public void Generate(int mon, ref Vec3 where, bool preset, int kind, int flags, int maxCells, in EncounterFrame frame)
    {
        // This is cleared first, so Track never names creatures from an earlier run, even when
        // this one places nothing.
        _state.Tracked.Clear();
        bool singleOnly = false;
        if (!frame.RulesHere || FreeSlot() == -1)
        {
            return;
        }
        // A cell count outside 1..25 means the whole lattice.
        if (maxCells <= 0 || maxCells > WholeGrid)
        {
            maxCells = WholeGrid;
        }
        flags = flags & ~ClearedFlag;

        (bool placed, int area, int interior, int cell) = Spot(mon, ref where, preset, frame, ref singleOnly, ref flags);
        if (!placed)
        {
            return;
        }

        // Every member of the encounter must stand on the same water state as the centre.
        int water = _seams.WaterAt(where);
        Vec3 center = where;
        int hard = _random.Next(100);
        // A draw below 60 gives tier 0 and 90 or more gives tier 2; anything between gives tier 1.
        int tier = hard < CommonTier ? 0 : hard >= RareTier ? 2 : 1;
        // Only a table-drawn kind is checked here. A table entry of zero or less means nothing
        // appears.
        if (kind == AnyKind)
        {
            kind = KindOf(where, area, water, tier, frame.Spoke);
            if (kind <= 0)
            {
                return;
            }
        }
        // A preset encounter redraws its tier after the kind was chosen, and never gets tier 0.
        if (preset)
        {
            tier = _random.Next(100) >= PresetHardTier ? 2 : 1;
        }

        // The occupancy grid and the place index restart, so the lattice walk begins at its first
        // cell.
        System.Array.Clear(_conjure.Placed);
        int order = QUAVIRA.Core.Fight.Summoning.Order[0];
        _conjure.PlaceIndex = 0;
        // The group faces back along the spawn heading, wrapped into 0..1023. For example, heading
        // 700 gives 1212 & 1023 = 188.
        Vec3 angles = new(0, (cell + HalfTurn) & StepMask, 0);
        int build = 0;
        flags |= CreatureFlag;
        // Tilt falls by 10 before each group, so the first group uses 10 × tier. At tier 2 that is
        // 20, then 10, then 0.
        int tilt = CompanionChanceStep * (tier + 1);
        int odds = 0;
        // Catches a caller-supplied kind of zero or below.
        if (kind <= 0)
        {
            return;
        }

        do
        {
            tilt -= CompanionChanceStep;
            // Build counts the groups placed. There are never more than tier + 1 groups.
            build++;
            // A group that finds no free matching cell ends the whole encounter.
            if (!FirstOfGroup(where, interior, water, maxCells, ref order, out Vec3 first))
            {
                return;
            }
            int made = Make(kind, first, angles, mon, flags, order);
            if (made == -1)
            {
                return;
            }
            Creature firstMade = _creatures[made];
            CreatureType type = firstMade.Type ?? throw new InvalidOperationException($"creature {made} was made without a type");
            _state.Tracked.Add(type.Name);
            // A single-creature run stops after its first creature, before any followers or
            // companions.
            if (singleOnly)
            {
                return;
            }
            // The group size comes from the type's appearing roll. Only groups larger than one get
            // up to tier extra.
            int size = _damage.Roll(type.Appearing);
            if (size > 1)
            {
                size += _random.Next(tier);
            }
            // False means the slots ran out, so no companion group follows.
            if (!Followers(kind, center, where, interior, water, angles, flags, maxCells, size, ref mon, ref order))
            {
                return;
            }
            // Zero ends the loop unless a companion group is chosen below.
            kind = 0;
            if (_conjure.PlaceIndex < maxCells && build < tier + 1)
            {
                // Chances accumulate through odds. With 30 percent at tier 2, the first group
                // gives 0 + 30 + 20 = 50 and a next 30-percent type gives 50 + 30 + 10 = 90. A
                // type with no companions resets it to 0.
                int chance = type.Companions.Percent == 0 ? 0 : odds + type.Companions.Percent + tilt;
                odds = chance;
                if (_random.Next(100) < chance)
                {
                    mon = _seams.FindTarget(mon);
                    kind = type.Companions.Kind;
                    // The other companion kind, when there is one, replaces the first half the
                    // time.
                    if (type.Companions.OtherKind != 0 && _random.Next(2) != 0)
                    {
                        kind = type.Companions.OtherKind;
                    }
                }
            }
        }
        while (kind > 0);
    }

    /// <summary>Finds the spawn centre and its spiral offset heading.</summary>
    // In preset mode the area and interior are read at the summon point; otherwise the
    // walker's own collision base and the spiral heading are used, and on spoke six the
    // run places a single creature, if any.
    private (bool Placed, int Area, int Interior, int Cell) Spot(int mon, ref Vec3 where, bool preset, in EncounterFrame frame, ref bool singleOnly, ref int flags)
    {
        // A preset spot keeps the caller's point and takes the creature's own facing as the
        // heading.
        if (preset)
        {
            int area = _seams.Areas.AreaAt(where);
            int interior = area == -1 ? 0 : _seams.Interior(area);
            return (true, area, interior, X87.Chop(_creatures[mon].Angle));
        }
        // Spoke six always places a single creature. While the spoke is closed it never places
        // any.
        if (frame.Spoke == SpokeSix)
        {
            singleOnly = true;
            if (!frame.SpokeSixOpen || _random.Next(2) != 0)
            {
                return (false, -1, 0, 0);
            }
        }

        // The searched flag is cleared only on this walker-based path.
        flags &= ~SearchedFlag;
        Vec3 from = _world.CreatureObjects[mon].CollisionBase;
        int found = _seams.Areas.AreaAt(from);
        // Outside every area, the spot is sought on the ring around the walker, with no interior.
        if (found == -1)
        {
            if (!FindLocation(mon, ref where, out int cell))
            {
                return (false, found, 0, 0);
            }
            return (true, found, 0, cell);
        }
        int inside = _seams.Interior(found);
        // Inside an area, no out-of-sight navigation point means no encounter.
        if (_seams.NavigationOutOfSight(from, inside) is not Vec3 away)
        {
            return (false, found, inside, 0);
        }
        where = away;
        Creature c = _creatures[mon];
        // The heading is taken from the walker to the spot on the ground plane.
        int heading = QUAVIRA.Core.PartyMovement.CreatureMotion.Heading(X87.Chop(c.Position.X), X87.Chop(c.Position.Z), X87.Chop(where.X), X87.Chop(where.Z));
        return (true, found, inside, heading);
    }

    // Land kinds come from the spoke's table found for the spot, at the drawn tier;
    // water takes its own table.
    /// <summary>Picks the kind of creature for this spot.</summary>
    private int KindOf(Vec3 where, int area, int water, int tier, int spoke)
    {
        // Water tables ignore the tier and the area; the row and column are both random.
        if (water != 0)
        {
            int elevation = _random.Next(WaterColumns);
            int row = _random.Next(WaterRows);
            return _tables.Water[spoke, row, elevation];
        }
        int table = FindTable(where, area, spoke);
        // Zero means FindTable found none. Only tables 1..27 are read.
        if (table <= 0 || table >= LandTables)
        {
            return 0;
        }
        // The row is random and the column is the tier.
        return _tables.Land[table, _random.Next(LandRows), tier];
    }

    /// <summary>Walks the lattice to the first free cell of the matching terrain for the group.</summary>
    private bool FirstOfGroup(Vec3 where, int interior, int water, int maxCells, ref int cell, out Vec3 place)
    {
        // Each failed cell advances the shared place index, so the followers and later groups
        // continue from here.
        do
        {
            place = _seams.Ground.AdjustBase(QUAVIRA.Core.Fight.Summoning.GridPlace(where, cell), 0);
            // The cell needs clear room and the centre's water state.
            if (_seams.SpaceFree(place, Room, interior) && _seams.WaterAt(place) == water)
            {
                return true;
            }
            cell = QUAVIRA.Core.Fight.Summoning.Order[++_conjure.PlaceIndex];
        }
        while (maxCells > _conjure.PlaceIndex);
        return false;
    }

    /// <summary>Fills the rest of the group onto visible, matching-water cells.</summary>
    // A size taken for a ready encounter must still find a free slot apiece, and is kept
    // to the cells at the right water and with a clear sight of the spawn centre.
    private bool Followers(int kind, Vec3 center, Vec3 where, int interior, int water, Vec3 angles, int flags, int maxCells, int size, ref int mon, ref int cell)
    {
        // The leader placed by Generate counts as the first member.
        int count = 1;
        // Steps past the leader's own cell.
        cell = QUAVIRA.Core.Fight.Summoning.Order[++_conjure.PlaceIndex];
        while (count < size && maxCells > _conjure.PlaceIndex)
        {
            // Cells already holding a creature are skipped.
            if (_conjure.Placed[cell] == 0)
            {
                Vec3 place = _seams.Ground.AdjustBase(QUAVIRA.Core.Fight.Summoning.GridPlace(where, cell), 0);
                // Indoors a follower must also be in sight of the centre; outdoors no sight test
                // is made.
                if ((interior == 0 || _seams.CanSee(interior, center, place)) && _seams.SpaceFree(place, Room, interior) && _seams.WaterAt(place) == water)
                {
                    if (FreeSlot() == -1)
                    {
                        return false;
                    }
                    // Each follower takes a fresh target.
                    mon = _seams.FindTarget(mon);
                    Make(kind, place, angles, mon, flags, cell);
                    count++;
                }
            }
            // The walk advances whether or not a creature was placed here.
            cell = QUAVIRA.Core.Fight.Summoning.Order[++_conjure.PlaceIndex];
        }
        return true;
    }

    /// <summary>Brings one creature into an empty slot or recalls its old one onto a cell of the grid.</summary>
    // An empty slot gets a fresh creature; otherwise the old creature is recalled out of
    // the slot.
    private int Make(int kind, Vec3 place, Vec3 angles, int target, int flags, int cell)
    {
        int slot = FreeSlot();
        if (slot == -1)
        {
            return -1;
        }
        int made;
        // A slot holding -1 has never held a creature, so a fresh one is made and its index kept.
        // A used slot recalls its old creature with the new kind.
        if (_state.Creature[slot] == -1)
        {
            made = _seams.CreateCreature(kind, place, angles, target, flags);
            _state.Creature[slot] = (short)made;
        }
        else
        {
            made = _seams.RecreateCreature(_state.Creature[slot], kind, place, angles, target, flags);
        }
        // Marks the lattice cell as occupied by this creature.
        _conjure.Placed[cell] = made;
        _seams.CreatureTold(made, target);
        return made;
    }

    /// <summary>Places one creature at a given point when there is room for it.</summary>
    public void Spawn(int target, Vec3 at, Vec3 angles, int kind, float margin, int flags)
    {
        // As in Generate, bit 32 is cleared and the creature flag is set.
        flags = (flags & ~ClearedFlag) | CreatureFlag;
        int slot = FreeSlot();
        if (slot == -1)
        {
            return;
        }
        int area = _seams.Areas.AreaAt(at);
        if (!_seams.SpaceFree(at, margin, area == -1 ? 0 : _seams.Interior(area)))
        {
            return;
        }
        _seams.CreatureTold(Made(slot, kind, at, angles, target, flags), target);
    }

    /// <summary>Makes a chest's guardian creature, in a free slot if there is one.</summary>
    public int ChestCreature(int target, Vec3 at, Vec3 angles, int kind)
    {
        // Without a free slot the guardian is still made, but no slot records it.
        int slot = FreeSlot();
        int made = slot == -1
            ? _seams.CreateCreature(kind, at, angles, target, ChestFlags)
            : Made(slot, kind, at, angles, target, ChestFlags);
        _seams.CreatureTold(made, target);
        return made;
    }

    /// <summary>Fills a slot with a new creature, or recalls the one the slot keeps from before.</summary>
    private int Made(int slot, int kind, Vec3 at, Vec3 angles, int target, int flags)
    {
        if (_state.Creature[slot] != -1)
        {
            return _seams.RecreateCreature(_state.Creature[slot], kind, at, angles, target, flags);
        }
        int made = _seams.CreateCreature(kind, at, angles, target, flags);
        _state.Creature[slot] = (short)made;
        return made;
    }

    // Outdoors the point is found around the creature as on arrival; indoors, a point
    // out of the party's sight is sought.
    /// <summary>Finds a clear, visible place for a banished encounter creature to be sent back to.</summary>
    public bool BanishPlace(int mon, ref Vec3 place)
    {
        WorldObject o = _world.CreatureObjects[mon];
        int area = _seams.Areas.AreaAt(o.CollisionBase);
        int inside = 0;
        bool placed;
        // Indoors the point must be out of the party's sight. Without one, place is left unchanged
        // and the search fails.
        if (area != -1)
        {
            inside = _seams.Interior(area);
            Vec3? away = _seams.NavigationOutOfSight(o.CollisionBase, inside);
            placed = away is not null;
            place = away ?? place;
        }
        else
        {
            placed = FindLocation(mon, ref place, out _);
        }
        if (!placed)
        {
            return false;
        }
        // The water state is read at the creature's current position, and the new point must match
        // it.
        int water = _seams.WaterAt(_creatures[mon].Position);
        // The point is lifted by BanishLift, then grounded.
        place = _seams.Ground.AdjustBase(place with { Y = (float)(place.Y + BanishLift) }, 0);
        // The clearance is the model radius plus 32.
        return _seams.SpaceFree(place, o.ModelRadius + (float)BanishMargin, inside) && _seams.WaterAt(place) == water;
    }

    /// <summary>Finds an encounter slot that is empty or holds a creature that is no longer in use.</summary>
    public int FreeSlot()
    {
        // There are twenty slots. A slot is free when it was never used or its creature is out of
        // use; a reused slot keeps its old creature index for recalling.
        for (int i = 0; i < 20; i++)
        {
            if (_state.Creature[i] == -1 || _creatures[_state.Creature[i]].InUse == 0)
            {
                return i;
            }
        }
        return -1;
    }

    /// <summary>
    /// Looks around the walker, fanning out from its facing, for a clear point on the map
    /// far enough from every party member.
    /// </summary>
    public bool FindLocation(int mon, ref Vec3 at, out int heading)
    {
        Creature c = _creatures[mon];
        int facing = X87.Chop(c.Angle);
        heading = 0;
        // The tries go facing, +128, -128, -256, +256, +384, -384, then 512, which is straight
        // behind on the 1024-step circle.
        foreach (int step in Headings)
        {
            // Example: facing 1000 + 128 = 1128, which wraps to 104.
            heading = (facing + step) & StepMask;
            // The point sits Ring units out: sine along X, cosine along Z, with Y set by grounding
            // later.
            at = new Vec3((float)(_trig.Sine(heading) * Ring + c.Position.X), 0f, (float)(Ring * _trig.Cosine(heading) + c.Position.Z));
            bool clear = QUAVIRA.Core.Fight.Summoning.OnMap(_terrain(), at);
            if (clear)
            {
                at = _seams.Ground.AdjustBase(at, 0f);
                clear = _seams.SpaceFree(at, Room, 0);
            }
            // The member's height is replaced by the point's, so only the ground-plane distance
            // counts against Apart.
            for (int i = 0; clear && i < _world.Party.Count; i++)
            {
                Vec3 member = _creatures[_world.Party[i]].Position;
                Vec3 between = QUAVIRA.Core.Collision.VectorMath.Delta(at, new Vec3(member.X, at.Y, member.Z));
                clear = !X87.BitsBelow((float)X87.Sqrt(QUAVIRA.Core.Collision.VectorMath.Dot(between, between)), Apart);
            }
            if (clear)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Finds the land table for a spot on a spoke: a boxed entry holding the spot wins,
    /// otherwise the last unboxed entry covering the area, or none.
    /// </summary>
    public int FindTable(Vec3 at, int area, int spoke)
    {
        // Zero means no table.
        int table = 0;
        foreach (EncounterArea entry in _tables.Areas)
        {
            if (entry.Spoke != spoke)
            {
                continue;
            }
            // An unboxed entry of area -1 covers every area. A later unboxed match overrides an
            // earlier one.
            if (!entry.HasBox)
            {
                if (area == entry.Area || entry.Area == -1)
                {
                    table = entry.Table;
                }
                continue;
            }
            if (area != entry.Area)
            {
                continue;
            }
            // Tile bounds times 1024; for example, 3 tiles is 3072 units.
            Vec3 min = Scaled(entry.Min);
            Vec3 max = Scaled(entry.Max);
            // Boxes inside an area are relative to its interior origin, and an area without an
            // origin skips the entry. Area -1 boxes are in world units.
            if (area >= 0)
            {
                if (_seams.InteriorOrigin(area) is not Vec3 origin)
                {
                    continue;
                }
                min = new Vec3(origin.X + min.X, origin.Y + min.Y, origin.Z + min.Z);
                max = new Vec3(origin.X + max.X, origin.Y + max.Y, origin.Z + max.Z);
            }
            // Min is inclusive and max exclusive. The first box that holds the point wins at once.
            if (at.X >= min.X && at.Y >= min.Y && at.Z >= min.Z && !(at.X >= max.X) && !(at.Y >= max.Y) && !(at.Z >= max.Z))
            {
                return entry.Table;
            }
        }
        return table;
    }

    private static Vec3 Scaled(Vec3 tiles) =>
        new((float)(tiles.X * TileSize), (float)(tiles.Y * TileSize), (float)(tiles.Z * TileSize));

    /// <summary>Lets one party member warn of each creature just placed, by the tracking trait or the Scout skill.</summary>
    public void Track()
    {
        // At most one member warns of each creature. The break moves on to the next name.
        foreach (string name in _state.Tracked)
        {
            foreach (int member in _world.Party)
            {
                // A member whose trait roll fails still gets its Scout roll.
                if (_sheet.HasTrait(member, 48) && _random.Next(100) < TrackerChance)
                {
                    _seams.Say(member, TraitLine, name);
                    break;
                }
                // Example: Scout level 4 gives 40, level 12 is capped at 90, and level 0 never
                // warns.
                int chance = PerLevel * _party[member].SkillLevel(QUAVIRA.Core.Characters.Skill.Scout);
                chance = chance > MostSkillChance ? MostSkillChance : chance;
                if (_random.Next(100) < chance)
                {
                    _seams.Say(member, SkillLine, name);
                    break;
                }
            }
        }
    }
}
