using QUAVIRA.Core.Composition;
using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.Physics;
using QUAVIRA.Core.World;

namespace QUAVIRA.Core.Automap;

/// <summary>One mark the radar draws: a pixel and whether it is a creature.</summary>
public readonly record struct RadarDot(int X, int Y, bool Creature);

/// <summary>
/// The radar marks on the map, around the figure or over the whole level, keeping only what the filter shows on
/// explored pixels.
/// </summary>
public static class MapRadar
{
    /// <summary>Prop kind bits that put a prop on the radar.</summary>
    private const byte PropKept = 21, PropKept2 = 192;
    /// <summary>
    /// A creature with this AiFlags bit set is left off the radar.
    /// </summary>
    private const int HiddenCreature = 0x200000;
    /// <summary>
    /// Death states from this value up are left off the radar.
    /// </summary>
    private const int Dying = 3;
    private const int HiddenAction = 13;
    private const int PartySlots = 6;

    /// <summary>Whether any party member in the member's row has spirit sight.</summary>
    public static bool On(int member, IReadOnlyList<int> party, Func<int, int> row, IReadOnlyList<int> spiritEye)
        => party.Any(m => row(m) == row(member) && spiritEye[m] > 0);

    /// <summary>
    /// Marks in the three by three grid cells around the point, on explored pixels, windowed to a view of the given
    /// size centred on the figure.
    /// </summary>
    public static List<RadarDot> Around(
        LevelAutomap map, Vec3 at, int width, int height, ObjectGrid grid, CreatureTable creatures, IReadOnlyDictionary<int, StartingProp> props)
    {
        var dots = new List<RadarDot>();
        var part = map.CurrentPart;
        if (part is null)
            return dots;
        var (cellX, cellY) = ObjectGrid.CellOf(at);
        var filter = new Filter(creatures, props);
        for (int y = cellY - 1; y <= cellY + 1; y++)
            for (int x = cellX - 1; x <= cellX + 1; x++)
            {
                // The object grid is 96 by 96 cells, and neighbours past its edge are skipped.
                if (x is < 0 or >= 96 || y is < 0 or >= 96)
                    continue;
                for (var o = grid.Head(x, y); o is not null; o = o.GridNext)
                {
                    // Place and Creature belong to the last object passed to Shown, so they must
                    // be read straight after it.
                    if (!filter.Shown(o) || Pixel(part, filter.Place) is not (int px, int py))
                        continue;
                    // The view's left edge is ViewX - width / 2. With ViewX 300 and width 200 that
                    // edge is 200, so an object at pixel 350 is drawn at 150.
                    int x2 = px - (map.ViewX - (width >> 1)), y2 = py - (map.ViewY - (height >> 1));
                    if (x2 >= 0 && x2 < width && y2 >= 0 && y2 < height)
                        dots.Add(new RadarDot(x2, y2, filter.Creature));
                }
            }
        return dots;
    }

    /// <summary>
    /// Every mark of the level on the part's explored pixels: terrain objects from the first terrain slot on, by slot,
    /// then creatures.
    /// </summary>
    public static List<RadarDot> Level(AutomapPart part, ObjectWorld world, int firstTerrainSlot, CreatureTable creatures, IReadOnlyDictionary<int, StartingProp> props)
    {
        var dots = new List<RadarDot>();
        var filter = new Filter(creatures, props);
        void Add(WorldObject? o)
        {
            if (o is null || !filter.Shown(o) || Pixel(part, filter.Place) is not (int px, int py))
                return;
            dots.Add(new RadarDot(px, py, filter.Creature));
        }
        // Slots are sorted so the marks follow slot order regardless of the dictionary's own
        // order.
        foreach (var (_, o) in world.TerrainObjects.Where(t => t.Key >= firstTerrainSlot).OrderBy(t => t.Key))
            Add(o);
        for (int i = 0; i < creatures.Count; i++)
            Add(world.CreatureObjects.GetValueOrDefault(i));
        return dots;
    }

    private static (int X, int Y)? Pixel(AutomapPart part, Vec3 place)
    {
        if (!part.Holds(place))
            return null;
        float valueX = (float)(((double)part.Max.X - part.Min.X) / part.Width);
        float valueZ = (float)(((double)part.Max.Z - part.Min.Z) / part.Height);
        // Like Place, this rounds to the nearest pixel and clamps into the picture before checking
        // that it is explored.
        int x = Inside((int)X87.Floor(X87.Abs((double)place.X - part.Min.X) / valueX + 0.5), part.Width);
        int y = Inside((int)X87.Floor(X87.Abs(place.Z - part.Max.Z) / valueZ + 0.5), part.Height);
        // only pixels the uncovering reached
        return part.Explores(x, y) ? (x, y) : null;
    }

    private static int Inside(int pixel, int side) => pixel < 0 ? 0 : pixel >= side ? side - 1 : pixel;

    /// <summary>
    /// Which objects the radar shows: props by kind, items always, creatures past the party unless dying or hidden;
    /// keeps the place and kind of the last one shown.
    /// </summary>
    private sealed class Filter(CreatureTable creatures, IReadOnlyDictionary<int, StartingProp> props)
    {
        public Vec3 Place { get; private set; }
        public bool Creature { get; private set; }

        public bool Shown(WorldObject o)
        {
            var reference = new ObjectRef(o.ObjectTag);
            if (reference.IsProp)
            {
                Place = o.Position;
                Creature = false;
                // A prop counts only if it is known and has a Kind bit among 0, 2 and 4 (21) or a
                // Kind2 bit 6 or 7 (192).
                return props.TryGetValue(reference.Index, out var prop) && ((prop.Kind & PropKept) != 0 || (prop.Kind2 & PropKept2) != 0);
            }
            if (reference.IsItem)
            {
                Place = o.Position;
                Creature = false;
                return true;
            }
            if (reference.IsCreature)
            {
                // Creature indices below 6 are the party slots and are never shown.
                if (reference.Index < PartySlots)
                    return false;
                var creature = creatures[reference.Index];
                if (creature.InUse == 0 || creature.DeathState >= Dying
                    || (creature.AiFlags & HiddenCreature) != 0 || creature.Action == HiddenAction)
                    return false;
                // The creature's position comes from the creature table, not from the world
                // object.
                Place = creature.Position;
                Creature = true;
                return true;
            }
            return true;
        }
    }
}
