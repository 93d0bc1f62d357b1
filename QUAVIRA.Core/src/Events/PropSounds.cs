/*
 * Keeps a packed table of positional sounds tied to terrain objects. Set appends entries, and
 * Frame starts or stops each entry's voice by its distance from the listener, dropping entries
 * whose object no longer exists. Remove drops one prop's entries, and Kill (or Done) stops every
 * playing voice and empties the table.
 */
using QUAVIRA.Core.PartyMovement;
using QUAVIRA.Core.Physics;
using QUAVIRA.Core.Sound;
using QUAVIRA.Core.World;

namespace QUAVIRA.Core.Events;

/// <summary>The propsound table sub_402C30 kept: every positional sound a prop carried.</summary>
public sealed class PropSounds
{
    private EventWorld w;
    private EventDeedState state;
    private IPropSoundSeams seams;

    public const int Capacity = 1024;

    public PropSounds(EventWorld w, EventDeedState moves, IPropSoundSeams seams)
    {
        this.w = w; state = moves; this.seams = seams;
        Table = new PropSound[Capacity];
    }

    public PropSound[] Table { get; }
    public int Count { get; set; }

    /// <summary>EventManageProps (sub_402C30): the once-a-frame distance pass.</summary>
    public int Frame(int listener)
    {
        int revert = 0;
        if (Count <= 0) return revert;
        var p = w.Creatures[listener].Position;
        do
        {
            ref var e = ref Table[revert];
            if (!w.Objects.TerrainObjects.TryGetValue(e.Object, out var o))
            {
                // The index stays put so the entry shifted down into this slot is checked next; if
                // this was the last entry, the loop ends.
                Count--;
                for (int j = revert; j < Count; j++) Table[j] = Table[j + 1];
            }
            else
            {
                // An entry at or beyond its radius is stopped. Inside, it starts only once, so
                // with radius 300 a distance of 300 stops it and 299 plays it.
                if (X87.AboveOrEqual(PartyOrders.Distance(o.Position, p), e.Radius))
                {
                    if (e.Playing != 0) { seams.Stop(e.Sound, e.Voice); e.Playing = 0; } // left the reach
                }
                else if (e.Playing != 1)
                {
                    e.Voice = seams.Play(e.Sound, 1, SoundPlace.Prop, e.Object, new Vec3(0f, o.ModelLift, e.Radius));
                    e.Playing = 1;
                }
                revert++;
            }
        } while (revert < Count);
        // Returns the number of entries kept this pass.
        return revert;
    }

    /// <summary>EventKillSounds (sub_403040): at the level's close.</summary>
    public void Kill()
    {
        for (int i = 0; i < Count; i++)
            if (Table[i].Playing != 0) { seams.Stop(Table[i].Sound, Table[i].Voice); Table[i].Playing = 0; }
        Count = 0;
    }

    /// <summary>EventDeleteProp (sub_4030D0): the prop's entries dropped from the table.</summary>
    public void Remove(WorldObject prop)
    {
        for (int i = 0; i < Count;)
        {
            int slot = Table[i].Object;
            var match = w.Objects.TerrainObjects.TryGetValue(slot, out var candidate);
            if (!match || prop != candidate) { i++; continue; }
            Count--;
            for (int j = i; j < Count; j++) Table[j] = Table[j + 1];
        }
    }

    /// <summary>EventSetPropSound (sub_403280): a positional sound attached at the level's settings.</summary>
    public void Set(int objectSlot, short sound, int radius)
    {
        if (radius <= 0) return;
        Table[Count] = new() { Object = objectSlot, Sound = sound, Radius = radius };
        // Once the table is full, Count is held at Capacity minus one, so each later Set
        // overwrites the last slot.
        if (++Count >= Capacity) Count--;
    }

    public void Done() => Kill();
}
