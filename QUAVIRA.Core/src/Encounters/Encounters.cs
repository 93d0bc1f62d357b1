using System;
using System.Collections.Generic;
using System.Linq;
using QUAVIRA.Core.Collision;
using QUAVIRA.Core.Fight;
using QUAVIRA.Core.PartyMovement;
using QUAVIRA.Core.World;

namespace QUAVIRA.Core.Encounters;

/// <summary>
/// Every encounter table: the land and water rows, the areas, and the fauna kinds by spoke.
/// </summary>
public sealed record EncounterTables(
    short[,,] Land,
    short[,,] Water,
    IReadOnlyList<EncounterArea> Areas)
{
    /// <summary>
    /// Tables that hold no encounters.
    /// </summary>
    public static EncounterTables None { get; } =
        new(new short[28, 6, 3], new short[0, 4, 3], Array.Empty<EncounterArea>());

    /// <summary>
    /// The number of fauna columns in each spoke's row.
    /// </summary>
    public const int FaunaColumns = 9;

    /// <summary>
    /// Row <c>spoke</c> of the fauna table: four day columns, two night ones, and three water
    /// ones.
    /// </summary>
    public int[,] Fauna { get; init; } = new int[0, FaunaColumns];
}

/// <summary>
/// The ten fauna slots, the purge position, and the time left to the next spawn.
/// </summary>
public sealed class FaunaState
{
    /// <summary>
    /// Check counts this down by each frame's milliseconds, and a spawn try comes once it runs out.
    /// </summary>
    public const int SpawnMs = 10000;
    public const int Slots = 10;

    /// <summary>
    /// The creature slot each of the ten fauna occupies, <c>(short)-1</c> when none has yet.
    /// </summary>
    public short[] Creature { get; } = Enumerable.Repeat((short)-1, Slots).ToArray();

    /// <summary>
    /// Purge moves this on before checking, so the first call with count 1 looks at position 1, and
    /// position 0 comes round on the tenth call.
    /// </summary>
    public int Index;
    /// <summary>
    /// This starts full, so the first spawn try waits a whole interval.
    /// </summary>
    public int Time = SpawnMs;
}

/// <summary>
/// Everything one fly's fauna check reads off the frame.
/// </summary>
public readonly record struct FaunaFrame(
    int FrameMs,
    int Spoke,
    int Clock,
    bool RulesHere);

/// <summary>
/// Wildlife near the party: a spawn every ten seconds, drawn by time of day and water, and a
/// purge of the fauna left far from every party member.
/// </summary>
public sealed class Fauna
{
    private const float NearReach = 32768f;
    private const int ClosedSpoke = 12;
    private const int ClosedArea = 2;
    private const int WaterColumns = 3;
    private const int WaterColumn = 6;
    private const int NightColumns = 2;
    private const int NightColumn = 4;
    private const int DayColumns = 4;
    private const int Dawn = 615;
    private const int Dusk = 1900;
    private const int HalfTimeKind = 250;
    private const int NoHalfTimeSpokeA = 2;
    private const int NoHalfTimeSpokeB = 12;
    private const int HalfTurn = 512;
    private const int StepMask = 1023;
    private const float Room = 544f;
    private const int OrderLength = 26;
    private const int PastTheOrder = -1;

    private readonly FaunaState state;
    private readonly Creatures.CreatureTable creatures;
    private readonly ObjectWorld world;
    private readonly EncounterTables tables;
    private readonly ConjureState grid;
    private readonly RandomEncounters encounters;
    private readonly EncounterState encounterState;
    private readonly Damage dice;
    private readonly GameRandom random;
    private readonly IEncounterSeams place;
    private readonly IFaunaSeams seams;

    public Fauna(FaunaState state, Creatures.CreatureTable creatures, ObjectWorld world,
        EncounterTables tables, ConjureState grid, RandomEncounters encounters,
        EncounterState encounterState, Damage dice, GameRandom random, IEncounterSeams place,
        IFaunaSeams seams)
    {
        this.state = state;
        this.creatures = creatures;
        this.world = world;
        this.tables = tables;
        this.grid = grid;
        this.encounters = encounters;
        this.encounterState = encounterState;
        this.dice = dice;
        this.random = random;
        this.place = place;
        this.seams = seams;
    }

    /// <summary>
    /// Moves the purge on by one, and once the spawn time runs out spawns fauna near
    /// <paramref name="member"/> if a slot is free.
    /// </summary>
    public void Check(int member, in FaunaFrame frame)
    {
        // Where these rules don't apply, neither the purge nor the spawn timer moves.
        if (!frame.RulesHere)
        {
            return;
        }

        // The purge moves on every call, even while the spawn timer is still running.
        Purge(1);
        if (state.Time > frame.FrameMs)
        {
            state.Time -= frame.FrameMs;
            return;
        }

        // The timer is reset whether or not anything spawns, and any overshoot is dropped: with 30
        // ms left and a 50 ms frame it goes straight back to 10000.
        state.Time = FaunaState.SpawnMs;
        if (FreePlace() != -1)
        {
            Spawn(member, frame);
        }
    }

    /// <summary>
    /// Clears every live fauna flagged <c>0x2</c>, and those of the next <paramref name="count"/>
    /// slots that lack the <c>0x1000000</c> flag and stand away from every party member.
    /// </summary>
    public void Purge(int count)
    {
        // The window is the count positions from the new index and does not wrap: with Index 9 and
        // count 3 only position 9 is checked. Fauna flagged 0x2 are cleared on every call, inside
        // the window or not.
        state.Index = (count + state.Index) % FaunaState.Slots;
        for (int position = 0; position < FaunaState.Slots; position++)
        {
            short slot = state.Creature[position];
            if (slot == -1 || creatures[slot].InUse == 0)
            {
                continue;
            }

            Physics.Creature body = creatures[slot];
            if ((body.AiFlags & 0x2) != 0)
            {
                seams.Clear(slot);
            }
            else if ((body.AiFlags & 0x1000000) == 0
                && position >= state.Index && state.Index + count > position
                && !world.Party.Any(
                    member => Near(creatures[member].Position, body.Position)))
            {
                // With no party members at all, every eligible fauna in the window is cleared.
                seams.Clear(slot);
            }
        }
    }

    private static bool Near(Vec3 member, Vec3 creature)
    {
        Vec3 delta = VectorMath.Delta(member, creature);
        float distance = (float)X87.Sqrt(VectorMath.Dot(delta, delta));
        // A NaN distance counts as near only when its sign bit is set.
        return !float.IsNaN(distance) ? distance < NearReach : float.IsNegative(distance);
    }

    /// <summary>
    /// The first of the ten slots that is empty or whose creature is no longer in use, or -1.
    /// </summary>
    public int FreePlace()
    {
        // A slot whose creature is no longer in use counts as free, and Make then recreates its
        // recorded creature rather than creating a new one.
        for (int position = 0; position < FaunaState.Slots; position++)
        {
            short slot = state.Creature[position];
            if (slot == -1 || creatures[slot].InUse == 0)
            {
                return position;
            }
        }

        return -1;
    }

    private void Spawn(int mon, in FaunaFrame frame)
    {
        Vec3 at = world.CreatureObjects[mon].CollisionBase;
        // A result of -1 means the spot lies in no area, so the spot and bearing come from the
        // random-encounter finder and the interior stays 0.
        int area = place.Areas.AreaAt(at);
        int interior = 0;
        Vec3 spot = default;
        int bearing;

        if (area != -1)
        {
            // The closed spoke's closed area takes no fauna.
            if (frame.Spoke == ClosedSpoke && area == ClosedArea)
            {
                return;
            }

            interior = place.Interior(area);
            if (place.NavigationOutOfSight(at, interior) is not { } sight)
            {
                return;
            }

            spot = sight;
            Physics.Creature target = creatures[mon];
            // This is the bearing from the target to the spot, taken on whole coordinates.
            bearing = CreatureMotion.Heading(
                X87.Chop(target.Position.X), X87.Chop(target.Position.Z),
                X87.Chop(spot.X), X87.Chop(spot.Z));
        }
        else if (!encounters.FindLocation(mon, ref spot, out bearing))
        {
            return;
        }

        int water = place.WaterAt(spot);
        // On spokes 0, 3 and 11 a dry spot inside an area takes no fauna, while outside an area it
        // still may.
        if (water == 0 && area != -1 && frame.Spoke is 0 or 3 or 11)
        {
            return;
        }

        int kind = KindOf(water, frame);
        if (kind <= 0)
        {
            return;
        }

        // Cell marks from an earlier spawn are cleared, so every cell can be used again.
        Array.Clear(grid.Placed);
        int cell = Cell(0);
        // Fauna face the other way from the bearing. Since + binds before &, a bearing of 700
        // gives (700 + 512) & 1023 = 188.
        Vec3 angles = new(0, bearing + HalfTurn & StepMask, 0);
        grid.PlaceIndex = 0;
        do
        {
            if (cell == PastTheOrder)
            {
                return;
            }

            // A group's leader needs only a free cell on the same water, and is not checked for
            // sight of the spot.
            if (!FirstCell(spot, interior, water, ref cell, out Vec3 first))
            {
                return;
            }

            int slot = FreePlace();
            if (slot == -1)
            {
                return;
            }

            // The leader's type sets how many appear, and the leader counts as the first of them,
            // so a roll of 1 or less places only the leader.
            int leader = Make(slot, kind, first, angles, mon, cell);
            int count = dice.Roll(creatures[leader].Type.Appearing);

            // Each further one takes the next free cell that passes the same tests.
            int made = 1;
            // The walk stops once enough are placed or the cell index reaches 25, and a later
            // group starts from the cell where this walk stopped.
            for (cell = Cell(++grid.PlaceIndex); count > made && grid.PlaceIndex < 25;
                cell = Cell(++grid.PlaceIndex))
            {
                if (grid.Placed[cell] != 0)
                {
                    continue;
                }

                Vec3 to = place.Ground.AdjustBase(Summoning.GridPlace(spot, cell), 0);
                // Inside an interior, each follower must also be in sight of the spot.
                if ((interior != 0 && !place.CanSee(interior, spot, to))
                    || !place.SpaceFree(to, Room, interior) || place.WaterAt(to) != water)
                {
                    continue;
                }

                slot = FreePlace();
                if (slot == -1)
                {
                    return;
                }

                // Each follower gets the target found from the last one, the leader keeps the
                // first, and the change carries into later groups.
                mon = place.FindTarget(mon);
                Make(slot, kind, to, angles, mon, cell);
                made++;
            }

            // Half the time another group of the same kind follows.
            if (random.Next(2) != 0)
            {
                kind = 0;
            }
        }
        while (kind > 0);
    }

    private int Cell(int index) =>
        index < OrderLength
            ? Summoning.Order[index]
            : index == OrderLength ? encounterState.Off : PastTheOrder;

    /// <summary>
    /// The fauna kind for this spot: one of the water columns over water, one of the night
    /// columns before dawn or after dusk, else one of the day columns. The half-time kind is
    /// dropped half the time, and always on two spokes.
    /// </summary>
    private int KindOf(int water, in FaunaFrame frame)
    {
        // Clock values of exactly 615 and 1900 both count as day.
        bool night = frame.Clock is < Dawn or > Dusk;
        // Water wins over the clock: columns 6 to 8 are used over water, 4 to 5 at night, and 0 to
        // 3 by day.
        int rung = water != 0 ? random.Next(WaterColumns) + WaterColumn : night ? random.Next(NightColumns) + NightColumn : random.Next(DayColumns);
        // Spoke must be below the fauna table's row count, and the empty table has no rows.
        int kind = tables.Fauna[frame.Spoke, rung];
        if (kind <= 0)
        {
            return 0;
        }

        // The coin is drawn for the half-time kind even on the two spokes that always drop it, so
        // the random sequence advances the same way there.
        if (kind == HalfTimeKind && (random.Next(2) != 0 || frame.Spoke is NoHalfTimeSpokeA or NoHalfTimeSpokeB))
        {
            return 0;
        }

        return kind;
    }

    /// <summary>
    /// Walks the remaining cells to the first one that is free and stands on the same water.
    /// </summary>
    private bool FirstCell(Vec3 spot, int interior, int water, ref int cell, out Vec3 at)
    {
        while (true)
        {
            at = place.Ground.AdjustBase(Summoning.GridPlace(spot, cell), 0);
            if (place.SpaceFree(at, Room, interior) && place.WaterAt(at) == water)
            {
                return true;
            }

            cell = Cell(++grid.PlaceIndex);
            if (grid.PlaceIndex >= 25)
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Creates the creature for the slot, or recreates the one it already holds, and marks its
    /// cell.
    /// </summary>
    private int Make(int slot, int kind, Vec3 at, Vec3 angles, int target, int cell)
    {
        int created;
        // Once set, a slot keeps its creature number, and later spawns into it recreate that
        // creature.
        if (state.Creature[slot] == -1)
        {
            created = place.CreateCreature(kind, at, angles, target, 0);
            state.Creature[slot] = (short)created;
        }
        else
        {
            created = place.RecreateCreature(state.Creature[slot], kind, at, angles, target, 0);
        }

        // The followers of this spawn skip marked cells.
        grid.Placed[cell] = created;
        place.CreatureTold(created, target);
        return created;
    }
}
