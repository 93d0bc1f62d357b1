using System.Collections.Generic;
using QUAVIRA.Core.Items;
using QUAVIRA.Core.Physics;
using QUAVIRA.Core.World;

namespace QUAVIRA.Core.Events;

// Containers set to rubble (CrushedItems.c #10). Pulled out of a live object with
// its sound and removal inlined in the walk; the predicate, the state touch and the
// order are unchanged.
/// <summary>The walk over level-placed items (CrushedItems.c).</summary>
public sealed class CrushedItems
{
    private readonly EventWorld _w;
    private readonly LevelObjects _objects;
    private readonly IEventDeedSeams _seams;

    public CrushedItems(EventWorld w, LevelObjects objects, IEventDeedSeams seams)
    {
        _w = w;
        _objects = objects;
        _seams = seams;
    }

    private const int CrushSound = 4;   // soundfx.wwd object 5, bin 3 = "crush10".
    private const int ByTag = 1;
    private const int AtPlace = 4;      // SOUND_TRIGGER_BY_PSX_LOCATION: a burst.
    private const int NoObject = -1;

    // CrushedItems.c (#9): pull every object of type cur_data out of the list
    // in place, so the walk below judges the world as it stands then.
    public void Check(int data, int state, List<WorldObject> list)
    {
        // i stays put after a removal, since RemoveAt shifts the next object into index i.
        int i = 0;
        while (i < list.Count)
        {
            WorldObject o = list[i];
            int slot = o.Slot;
            // Check crushes every matching item in the list wherever it lies; only Crush limits by
            // the bound area.
            if (ObjectRef.Of((int)o.ObjectTag).IsItem && _objects.Data[slot] == data)
            {
                list.RemoveAt(i);
                // Each crush sets the state to 1; nothing here clears it.
                _w.States[state] = 1;
                _seams.SoundAt(CrushSound, ByTag, slot, null);
                _seams.RemoveObject(slot);
            }
            else
            {
                i++;
            }
        }
    }

    public void Crush(int data, int state, int bound, List<WorldObject> list)
    {
        Check(data, state, list);
        for (int i = 0; i < _objects.End; i++)
        {
            WorldObject? t = _w.Objects.TerrainObjects.GetValueOrDefault(i);
            if (t is null)
            {
                continue;       // terrain_objects[id] is NULL for gone and sparse slots.
            }
            if (!ObjectRef.Of((int)t.ObjectTag).IsItem || _objects.Data[t.Slot] != data)
            {
                continue;
            }
            BoundArea b = _w.BoundAreas[bound];
            Vec3 p = t.Position;
            // The negated tests skip a NaN coordinate. Both ends of the box are inclusive.
            if (!(p.X >= b.Min.X) || p.X > b.Max.X || !(p.Y >= b.Min.Y) || p.Y > b.Max.Y
                || !(p.Z >= b.Min.Z) || p.Z > b.Max.Z)
            {
                continue;
            }
            // List.Remove does nothing when the object is not in list.
            list.Remove(t);
            _w.States[state] = 1;
            // The sound plays at the saved position rather than on the object, which is removed
            // next.
            _seams.SoundAt(CrushSound, AtPlace, NoObject, p);
            _seams.RemoveObject(t.Slot);
        }
    }
}
