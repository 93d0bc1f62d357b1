using System;
using System.Collections.Generic;
using System.Linq;
using QUAVIRA.Core.Collision;

namespace QUAVIRA.Core.Events;

/// <summary>The BSP building half of BspScript.c (35-204).</summary>
public static class BspEntitySetup
{
    /// <summary>MAX_ENTITY_IDS of BspScript.c 33.</summary>
    public const int Ids = 4096;

    private const int Turns = 2;        // MODEL_TURNS of BspScript.c 41.
    private const double TurnReach = 1.4142135624; // BspScript.c 201.

    // ReadBspData of BspScript.c 35: entities are three parallel tables there; the
    // data half parses them into BspEntityKeys and Build does the rest, counting
    // the leading -1 sentinel in phantom models exactly as the C does.
    public static BspEntities Build(IEnumerable<BspEntityKeys> blocks,
        PlacedModel[] models, Vec3 origin)
    {
        List<BspEntity> list = new();
        // Lookup maps an entity id to its index in the entity list. Ids that no block names stay
        // -1.
        short[] lookup = new short[Ids];
        Array.Fill(lookup, (short)-1);
        if (models.Length == 0)
        {
            return new BspEntities(Array.Empty<BspEntity>(), lookup, models, origin);
        }
        int[] first = new int[models.Length];
        Array.Fill(first, -1);
        BspEntity current = new BspEntity();
        foreach (BspEntityKeys b in blocks)
        {
            // Only EntityId resets with each block. Every other key a block leaves out keeps the
            // value that earlier blocks set on this entity, until a block naming a Model closes
            // it.
            current.EntityId = 0;
            current.Model = b.Model ?? current.Model;
            current.Type = b.Type ?? current.Type;
            current.Axis = b.Axis ?? current.Axis;
            current.MaxMove = b.MaxMove ?? current.MaxMove;
            current.EntityId = b.EntityId ?? current.EntityId;
            current.Flags = b.Flags ?? current.Flags;
            current.Pivot = new Vec3(b.RotX ?? current.Pivot.X,
                b.RotY ?? current.Pivot.Y, b.RotZ ?? current.Pivot.Z);
            // A new Z pivot puts the turn back at rest: angle 0 and the identity matrix.
            if (b.RotZ is not null)
            {
                current.Angle = 0;          // OffsetMatrix 172-175: final Z angle 0.
                current.Matrix = Mat3.Identity;
            }
            if (b.Model is int m)
            {
                // b.Model indexes first, so it must lie within models.
                first[m] = list.Count;
                if (current.EntityId >= 0)
                {
                    // EntityId must be below Ids or this throws. A negative id leaves the entity
                    // out of the table.
                    lookup[current.EntityId] = (short)list.Count;
                }
                list.Add(current);
                // The next block starts from defaults, not from the entity just closed.
                current = new BspEntity();
            }
        }
        // The trailing blank entity is the one model 0 uses. Its type is 0, so model 0 never moves
        // or turns, whatever a block said of it.
        first[0] = list.Count;
        // A model that no block names uses the trailing blank entity as well.
        for (int m = 1; m < models.Length; m++)
        {
            if (first[m] < 0)
            {
                first[m] = list.Count;
            }
        }
        list.Add(new BspEntity { Model = 0, Type = 0, Flags = 0, MaxMove = 0 });
        // Only turning entities widen their model's box.
        foreach (BspEntity t in list.Where(t => t.Type == Turns))
        {
            Grow(ref models[t.Model], t);
        }
        for (int m = 0; m < models.Length; m++)
        {
            BspEntity t = list[first[m]];       // Each model is moved by its first entity.
            models[m] = models[m] with
            {
                Turns = t.Type == Turns,        // MODEL_TURNS of BspScript.c 43.
                Pivot = t.Pivot,
                Turn = t.Matrix,                // InitRelMatrix of BspScript.c 173/178.
                Moves = t.Type > 0,             // MODEL_MOVES of BspScript.c 42.
            };
        }
        return new BspEntities(list.ToArray(), lookup, models, origin);
    }

    /// <summary>
    /// Widens the box on the axes across the turn axis to a square about the pivot, big enough to
    /// hold the model at any angle. The turn axis keeps its extent. An Axis outside 0-2 grows all
    /// three axes.
    /// </summary>
    private static void Grow(ref PlacedModel m, BspEntity t)
    {
        // worth ends as the farthest face from the pivot on the grown axes.
        float worth = 0;
        for (int a = 0; a < 3; a++)
        {
            if (a != t.Axis)
            {
                double near = Math.Abs(Get(m.Mins, a) - Get(t.Pivot, a));
                if (near > worth)
                {
                    worth = (float)near;
                }
                double far = Math.Abs(Get(m.Maxs, a) - Get(t.Pivot, a));
                if (far > worth)
                {
                    worth = (float)far;
                }
            }
        }
        // Math.floor of BspScript.c 201: the grown box still covers both of them
        // once it turns to the far one.
        float by = (float)Math.Floor(worth * TurnReach + 1);
        Vec3 mins = m.Mins;
        Vec3 maxs = m.Maxs;
        // Example: worth 10 gives by = floor(10 * 1.41421 + 1) = 15, so with a pivot at 0 the axis
        // runs from -15 to 15.
        for (int a = 0; a < 3; a++)
        {
            if (a != t.Axis)
            {
                mins = With(mins, a, (float)(Get(t.Pivot, a) - by));
                maxs = With(maxs, a, (float)(by + Get(t.Pivot, a)));
            }
        }
        m = m with { Mins = mins, Maxs = maxs };
    }

    /// <summary>
    /// Any axis other than 0 or 1 reads as Z.
    /// </summary>
    private static float Get(Vec3 v, int axis) => axis switch { 0 => v.X, 1 => v.Y, _ => v.Z };
    private static Vec3 With(Vec3 v, int axis, float value) => axis switch
    {
        0 => v with { X = value }, 1 => v with { Y = value }, _ => v with { Z = value },
    };
}

/// <summary>One entity band ready to evaluate: its parameters beside the static
/// model.</summary>
public sealed class BspEntity
{
    public int Type, Axis;
    public float MaxMove;
    public int EntityId;
    public int Model, Flags;
    public Vec3 Pivot;
    public float Angle;
    public Mat3 Matrix = Mat3.Identity;
}

/// <summary>BspScript.c 82-96: the entities of one map and their model bands.</summary>
public sealed class BspEntities
{
    public BspEntities(BspEntity[] entities, short[] lookup,
        PlacedModel[] models, Vec3 origin)
    {
        Entities = entities;
        Lookup = lookup;
        Models = models;
        Origin = origin;
    }

    public BspEntity[] Entities { get; }   // g_bsp_entity.
    public short[] Lookup { get; }         // g_bsp_entity_lookup_table.
    public PlacedModel[] Models { get; }   // Where each model sits in the level list.
    public Vec3 Origin { get; }
}
