using QUAVIRA.Content.ExeTables;
using QUAVIRA.Core;

namespace QUAVIRA.Content.Objects;

/// <summary>
/// Numbers every list into one shared tag table, terrain first and then buildings in the order
/// given. Reordering buildings shifts every later number and slot.
/// </summary>
public static class LevelObjectLoad
{
    public const int FirstCreatureSlot = 6;
    public const int MineLevel = 5;
    public const int ObjectTagWords = 5360;
    public const int BspSlots = 16;

    private const int ItemTag = 1 << 30;
    private const int PropTag = 1 << 27;
    private const int CreatureTag = 1 << 29;

    public static string ListFile(string bsp)
    {
        return bsp + ".BOL";
    }

    public static LevelObjects Load(
        ObjectList? terrain, IReadOnlyList<(int Slot, ObjectList? List, Vec3 Origin)> buildings,
        int firstObject, int spoke, MineGroupTable? mines)
    {
        State state = new(firstObject, spoke, mines);
        if (terrain != null)
        {
            Terrain(state, terrain);
        }

        foreach ((int slot, ObjectList? list, Vec3 origin) in buildings)
        {
            Building(state, slot, list, origin);
        }

        return new LevelObjects(state.Entries, state.Tags, state.First, state.Next, state.Objects, state.Creatures)
        {
            MineGroups = state.Mines,
        };
    }

    private static void Terrain(State s, ObjectList list)
    {
        // Records are tagged 1..Count and 0 is left unused, so Count+1 is the first free number.
        // For example, 40 records fill 1..40 and the next list starts at 41.
        s.Next = list.Records.Count + 1;
        foreach (ObjectRecord record in list.Records)
        {
            Record(s, record, record.Tag, record.Position);
        }
    }

    private static void Building(State s, int slot, ObjectList? list, Vec3 origin)
    {
        // This is set before the null check, so a missing building still gets a start, equal to
        // the next building's.
        s.First[slot] = s.Next;
        if (list == null)
        {
            return;
        }

        int top = s.Next;
        // Like terrain, each building reserves Count+1 numbers: top itself stays unused and the
        // records take top+1..top+Count. Every number must stay below ObjectTagWords, or indexing
        // Tags throws.
        s.Next += list.Records.Count + 1;
        List<int>?[] groups = new List<int>?[BspSlots];
        bool mined = false;
        foreach (ObjectRecord record in list.Records)
        {
            // Captured before Record increments Objects, so this is the slot of the prop just
            // recorded.
            int objectSlot = s.Objects;
            Record(s, record, top + record.Tag, new Vec3(
                record.Position.X + origin.X, record.Position.Y + origin.Y, record.Position.Z + origin.Z));
            // The signed cast turns parameters 128..255 negative, so those never form groups. Mine
            // grouping requires a non-null table.
            if (record.Kind == ObjectKind.Prop && (sbyte)record.Parameter > 0 && s.Spoke == MineLevel && s.Table != null)
            {
                AddToGroup(groups, objectSlot, (sbyte)record.Parameter);
                mined = true;
            }
        }

        if (mined)
        {
            MakeGroups(s, groups);
        }
    }

    private static void AddToGroup(List<int>?[] groups, int propSlot, int g)
    {
        // Only groups 1..15 are kept; other values are dropped, though the building still counts
        // as mined. Inserting at the front leaves each group in reverse record order.
        if (g >= 1 && g < BspSlots)
        {
            (groups[g] ??= []).Insert(0, propSlot);
        }
    }

    private static void MakeGroups(State s, List<int>?[] groups)
    {
        for (int b = 0; b < BspSlots; b++)
        {
            List<int>? group = groups[b];
            if (group == null || group.Count == 0)
            {
                continue;
            }

            List<(int Slot, int Kind)> slots = [];
            // Group b's table pairs are read until a zero kind or zero count. Extra slots come
            // from Objects after the building's own, and never exceed the number of props in the
            // group.
            foreach ((short kind, short count) in s.Table!.Items[b])
            {
                if (kind == 0)
                {
                    break;
                }

                if (count == 0)
                {
                    break;
                }

                for (int i = 0; i < count && slots.Count < group.Count; i++)
                {
                    slots.Add((s.Objects++, kind));
                }
            }

            // At this point Entries.Count is the entry total including this building's records.
            s.Mines.Add(new MineGroup(b, group, slots, s.Entries.Count));
        }
    }

    private static void Record(State s, ObjectRecord r, int number, Vec3 at)
    {
        sbyte parameter = (sbyte)r.Parameter;
        switch (r.Kind)
        {
            // Items and props share the Objects counter, while monsters count separately from
            // FirstCreatureSlot. The tag word is a kind bit plus the slot, so an item in slot 12
            // gets 2^30 + 12.
            case ObjectKind.Item:
                s.Entries.Add(new LevelObjectEntry(number, r.Kind, r.TypeId, at, r.Rotation, parameter, false, s.Objects));
                s.Tags[number] = ItemTag + s.Objects++;
                break;
            case ObjectKind.Prop:
                s.Entries.Add(new LevelObjectEntry(number, r.Kind, r.TypeId, at, r.Rotation, parameter, r.Extra35 != 0, s.Objects));
                s.Tags[number] = PropTag + s.Objects++;
                break;
            case ObjectKind.Monster:
                s.Entries.Add(new LevelObjectEntry(number, r.Kind, r.TypeId, at, r.Rotation, parameter, false, s.Creatures));
                s.Tags[number] = CreatureTag + s.Creatures++;
                break;
            // Other kinds add no entry and have their tag set to 0.
            default:
                s.Tags[number] = 0;
                break;
        }
    }

    private sealed class State
    {
        public State(int firstObject, int spoke, MineGroupTable? mines)
        {
            Spoke = spoke;
            Table = mines;
            Mines = [];
            Entries = [];
            Tags = new int[ObjectTagWords];
            First = new int[BspSlots];
            Objects = firstObject;
            Creatures = FirstCreatureSlot;
        }

        public int Spoke { get; }

        public MineGroupTable? Table { get; }

        public List<MineGroup> Mines { get; }

        public List<LevelObjectEntry> Entries { get; }

        public int[] Tags { get; }

        public int[] First { get; }

        public int Next { get; set; }

        public int Objects { get; set; }

        public int Creatures { get; set; }
    }
}
