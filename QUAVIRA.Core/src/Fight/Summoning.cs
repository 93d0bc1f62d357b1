using System;
using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.Physics;
using QUAVIRA.Core.World;

namespace QUAVIRA.Core.Fight;

/// <summary>
/// Places summoned creatures on a 5x5 grid in front of the caster and keeps track of the conjured
/// slots.
/// </summary>
public sealed class Summoning
{
    // make_a_summoning's aggressive mode - the creatures turn on their caster
    private const int Serving = 2;

    // sum_fast_gate's (-1) duration
    private const int ForGood   = 1;
    /// <summary>
    /// Stored as the slot's time, for creatures that stay until they die.
    /// </summary>
    private const int Forever  = -1;

    private const int NoKind = -1;

    private const int CellSize  = 1152;    // 18 * 64, one square of the grid
    private const int Columns    = 5;          // the grid is five squares across
    /// <summary>
    /// Two cells back, so the middle cell 12 lands on the point itself: 2 * 1152 - 2304 = 0.
    /// </summary>
    private const float GridCorner = -2304f;       // pos_within_square's first row, 2*cell below the player
    private const double Lift   = 512d;  // "Slighty off the floor"
    private const double Reach   = 4096d; // sine_64. / cosine_64. in set_ac_pos_dir
    private const float Room     = 544f; // creatures_space_free's clearance
    private const int TurnTime     = 60000;  // attack_status's <= -60000 - summoned_turn_time
    private const int StayTime   = 120000;
    private const int QuarterStep  = 128;     // 45 degrees in these units
    private const int StepMask   = 1023;   // the whole way round - bit_and 3ff

    private readonly CreatureTable _table;
    private readonly ObjectWorld _world;
    private readonly Func<TerrainTiles> _terrain;
    private readonly ConjureState _state;
    private readonly TrigTables _trig;
    private readonly Damage _damage;
    private readonly bool _rulesHere;
    private readonly ISummonSeams _host;

    public Summoning(CreatureTable table, ObjectWorld world, Func<TerrainTiles> terrain,
        ConjureState state, TrigTables trig, Damage damage, bool rulesHere, ISummonSeams seams)
    {
        _table = table;
        _world = world;
        _terrain = terrain;
        _state = state;
        _trig = trig;
        _damage = damage;
        _rulesHere = rulesHere;
        _host = seams;
    }

    // get_next_fast_gate_place's table, in the order the index walks
    public static ReadOnlySpan<int> Order => new[] { 12, 13, 18, 17, 16, 11, 6, 7, 8, 9, 14, 19, 24, 23, 22, 21, 20, 15, 10, 5, 0, 1, 2, 3, 4, 0 };

    // The headings tried around the caster, in order - eighths and quarter turns, then a half
    private static ReadOnlySpan<int> Headings => new[] { 64, -64, -128, 128, 0, 192, -192, -256, 256 };

    /// <summary>
    /// Pulls the creatures out of the air in front of <paramref name="caster"/> (or of
    /// <paramref name="at"/>, with a negative caster - a magic trap) and sets them running.
    /// </summary>
    // Returns the count that actually came through - 0 when there was nowhere to put one.
    public int Summon(int caster, int kind, int count, ref Vec3 at, int heading, int how)
    {
        // Nothing is made when the rules are not run here or all ten slots are taken.
        if (!_rulesHere || FreeSlot() == -1) return 0;
        var from = caster < 0 ? at : _world.CreatureObjects[caster].CollisionBase;
        // A real caster's own facing replaces the heading passed in.
        if (caster >= 0) heading = X87.Chop(_table[caster].Angle);
        // The grid is centred where FindPlace puts `at`; water there turns the whole summoning
        // away.
        if (!FindPlace(caster, ref at, ref heading) || _host.WaterAt(at) != 0) return 0;
        // sum_fast_gate's get_interior_pos
        int interior = _host.InteriorAt(from);
        var ang = new Vec3(0f, heading, 0f);
        // five across and five back, one grid square apart
        Array.Clear(_state.Placed);
        _state.PlaceIndex = 0;
        int cell = Order[0];
        Vec3 place = default;
        bool ok = false;
        // The leader takes the first dry, clear cell in spiral order from the middle, and the
        // summoning fails after all 25.
        while (!ok)
        {
            place = Cell(at, cell);
            ok = _host.SpaceFree(place, Room, interior) && _host.WaterAt(place) == 0;
            if (!ok && ++_state.PlaceIndex >= ConjureState.Places) return 0;
            cell = Order[_state.PlaceIndex];
        }
        int made = 0;
        int leader = Make(caster, kind, place, ang, cell, how);
        if (leader == -1) return 0;
        made++;
        // The creature's appearing roll, cut to `count`; the leader is made even when `count` is
        // zero.
        int many = _damage.Roll(_table[leader].Type.Appearing);
        if (many > count) many = count;
        // the others go in after the leader, and only if their place is clear too
        cell = Order[++_state.PlaceIndex];
        while (made < many && _state.PlaceIndex < ConjureState.Places)
        {
            if (_state.Placed[cell] == 0)
            {
                place = Cell(at, cell);
                // Indoors each follower must be seen from the grid's middle, so none is set behind
                // a wall.
                if (interior == 0 || _host.CanSee(interior, at, place))
                    if (_host.SpaceFree(place, Room, interior) && _host.WaterAt(place) == 0)
                    {
                        // Running out of slots partway keeps the ones already made.
                        if (Make(caster, kind, place, ang, cell, how) == -1) return made;
                        made++;
                    }
            }
            cell = Order[++_state.PlaceIndex];
        }
        return made;
    }

    // The grid square for this cell around its leader, and what it rests on - adjust_creature_pos(0).
    private Vec3 Cell(Vec3 at, int cell) => _host.Ground.AdjustBase(GridPlace(at, cell), 0f);

    // place_creatures' arithmetic - cell `cell` on the 5x5 grid (sets_ac_pos_dir), lifted off
    // the ground a step (512).
    public static Vec3 GridPlace(Vec3 at, int cell)
    {
        // Cell 7 is column 2, row 1: x stays at.X and z is at.Z - 1152.
        float x = (float)(cell % Columns * CellSize + (double)at.X + GridCorner);
        float z = (float)(cell / Columns * CellSize + (double)at.Z + GridCorner);
        return new Vec3(x, (float)(at.Y + Lift), z);
    }

    private int Make(int caster, int kind, Vec3 place, Vec3 angles, int cell, int how)
    {
        int slot = FreeSlot();
        if (slot == -1) return -1;
        int mon;
        // A fresh slot makes a new creature and keeps its index; a used one is recreated into the
        // same index.
        if (_state.Creature[slot] == NoKind)
        {
            mon = _host.CreateCreature(kind, place, angles);
            _state.Creature[slot] = (short)mon;
        }
        else
        {
            mon = _host.RecreateCreature(_state.Creature[slot], kind, place, angles);
        }
        _state.Placed[cell] = mon;
        Mark(mon, caster, slot, how);
        _host.CreatureTold(mon, caster);
        return mon;
    }

    public int FreeSlot()
    {
        for (int i = 0; i < ConjureState.Slots; i++)
            if (_state.Creature[i] == NoKind || _table[_state.Creature[i]].InUse == 0) return i;
        return NoKind;
    }

    /// <summary>
    /// get_next_fast_gate_place's scan: each of the headings around the caster in turn, until
    /// one lands on free space - and the heading that place sets, which every creature placed
    /// later is set to too. Outdoors, out of the map is treated the same as wall.
    /// </summary>
    public bool FindPlace(int caster, ref Vec3 at, ref int heading)
    {
        var from = at; int dir = heading;
        if (caster >= 0)
        {
            from = _table[caster].Position;
            dir = X87.Chop(_table[caster].Angle);
        }
        // the caster's interior-ness
        int interior = _host.InteriorAt(from);
        foreach (int dw in Headings)
        {
            // Sums wrap into 0 to 1023, so dir 1000 turned by 64 gives 40.
            int d = dir + dw & StepMask;
            // 4096 units out along the heading.
            var c = new Vec3((float)(_trig.Sine(d) * Reach + from.X), from.Y, (float)(Reach * _trig.Cosine(d) + from.Z));
            at = c;
            // outdoors, the map border is wall (test_map_range's check)
            if (interior == 0 && !OnMap(c)) continue;
            at = _host.Ground.AdjustBase(c, 0f);
            if (!_host.SpaceFree(at, Room, interior)) continue;
            // compass_local's switches: 1 and 4 lose a quarter, 2 and 3 gain one, the rest keep
            heading = d == 1 || d == 4 ? dir - QuarterStep & StepMask : d == 2 || d == 3 ? dir + QuarterStep & StepMask : dir;
            return true;
        }
        return false;
    }

    /// <summary>
    /// test_map_range's check. In range is `width * 1024 > x && 0 <= x` - strictly inside on the
    /// top and right edges, inclusive of the 0 line at the left and bottom. A map that is not
    /// there treats every spot as on it.
    /// </summary>
    private bool OnMap(Vec3 place) => OnMap(_terrain(), place);
    /// <summary>
    /// Each tile is 1024 across, so a map 64 wide takes x from 0 up to, not including, 65536.
    /// </summary>
    public static bool OnMap(TerrainTiles? map, Vec3 place) => map == null
        || (X87.Above(map.Width << 10, place.X) && X87.Above(map.Height << 10, place.Z)
            && X87.BelowOrEqual(0d, place.X) && X87.BelowOrEqual(0d, place.Z));

    // The tail of make_a_summoning, after the id goes in (attack_with_sword's word_418f4 per creature)
    public void Mark(int mon, int caster, int slot, int how)
    {
        var c = _table[mon];
        // charmed by the caster, unless it is a trap or the summoning is aggressive
        c.Afflictions[Affliction.Charmed] = caster < 0 || how == Serving ? 0 : caster + 1;
        c.Target = NoKind;
        // the summoned bit, 0x2000000
        c.AiFlags |= 33554432;
        // cleared on every summon, even when there is no caster to aim one
        c.SummonWord258 = 0;
        c.TargetFlag = 0;
        // aggressive summons aim at one caster and start on them straight away - sum_fast_gate's
        // do_attack_one.13(caster_idx, 258h, 1h) and attack_anim_aux(creature, caster)
        if (how == Serving && caster >= 0 && caster < 6 && _table[caster].InUse != 0 && _table[caster].DeathState == 0)
        {
            c.Target = (byte)caster;
            c.TargetFlag = 1;
            // the cry from summon_say_me_noise's list
            _host.Greet(mon);
        }
        // A creature holding ready goes back to its stored action.
        if (c.Action == (ushort)CreatureAction.Held)
        {
            c.Action = (ushort)c.ActionArg;
            // a creature still standing ready drops its hold trigger
            _host.DropHoldTrigger(mon);
        }
        _state.Turn[slot] = TurnTime;
        // Forever and serving summons never run out; any other mode gets StayTime.
        _state.Time[slot] = how == ForGood || how == Serving ? Forever : StayTime;
    }
}
