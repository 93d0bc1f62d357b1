using QUAVIRA.Core.Physics;
using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Fight;
using QUAVIRA.Core.Items;
using QUAVIRA.Core.Frame;
using QUAVIRA.Core.World;

namespace QUAVIRA.Core.Composition;

/// <summary>A crate made in place of a removed prop: its slot, model, body and angles.</summary>
public sealed record MadeProp(int Slot, string ModelName, WorldObject Body, Vec3 Angles);

/// <summary>Make a prop crate (a StartingProp + its StartingObject).</summary>
public sealed class WalkCrates
{
    private StartingGame start;
    private WalkItemObjects items;
    private Func<StartingObject, WorldObject> place; private Func<QUAVIRA.Core.Events.EventEffects?> effects; private Func<BoxTreasure?> boxes; private const int NoReplacement = -1;
    private const int NoEffect = 0;
    private const byte SmashableBit = 0x40;
    /// <summary>Removed crate slots and their spots while the level lives.</summary>
    private readonly Dictionary<int, (Vec3 Position, Vec3 Turn)> _gone = new();
    public WalkCrates(StartingGame start, WalkItemObjects objects,
        Func<StartingObject, WorldObject> place, Func<QUAVIRA.Core.Events.EventEffects?> effects, Func<BoxTreasure?> boxes)
    {
        this.start = start; items = objects; this.place = place; this.effects = effects; this.boxes = boxes;
        Made = new();
    }

    /// <summary>The made crates (renderer swaps their models through this record).</summary>
    public List<MadeProp> Made { get; }

    /// <summary>The record's live bit and replacement.</summary>
    public SmashProp PropAt(int slot)
    {
        // A slot with no starting prop or no live item object reads as not smashable, with no
        // replacement and no effect. Its record is then the slot itself.
        if (!start.Props.TryGetValue(slot, out var prop) || !items.Exists(slot))
            return new(slot, false, NoReplacement, NoEffect);
        return new(prop.Record, (prop.Kind2 & SmashableBit) != 0, prop.Replacement, prop.Effect);
    }

    /// <summary>The crate's effect spell from the level's crate effects, cast from its
    /// source to its spot.</summary>
    public void Effect(int effect, Vec3 from, Vec3 at)
    {
        // Index 0 and negative indices are never cast, and nothing is cast when no effects are
        // wired.
        if (effect <= 0 || effect >= start.CrateEffects.Count || effects() is not { } ev) return;
        var (spell, color) = start.CrateEffects[effect];
        ev.Spell(spell, color, -1, from, -1, at, true);
    }

    /// <summary>Container opened: stash position+rotation, then remove the object, so the
    /// replacement can fly in later.</summary>
    public void Remove(int slot)
    {
        var body = items.Body(slot);
        // The spot is stashed only when the body and object both exist, but the item is removed
        // either way. A crate with no stash cannot be loaded later.
        if (body is not null && items.Objects[slot] is { } obj)
            _gone[slot] = (body.Position, obj.Turn);
        items.Remove(slot);
    }

    /// <summary>Replacement flies in at the stashed position+rotation, replacing the prop
    /// in the same slot.</summary>
    public int Load(int slot, int replacement)
    {
        // Removing the stash lets each removal feed at most one load. It stays consumed even if no
        // prop is made below, so a retry returns -1.
        if (!_gone.Remove(slot, out var stash)) return -1;
        var made = start.PropMaker?.Invoke(replacement, stash.Position, stash.Turn);
        if (made == null) return -1;
        // The slot's starting prop is overwritten, so later PropAt and Prop lookups see the
        // replacement's facts.
        start.Props[slot] = made.Kind;
        // The placed object is tagged with the old slot's reference, so clicks on it resolve to
        // the same slot.
        var obj = place(made.Placed with { Tag = ObjectRef.Prop(slot).Value });
        Made.Add(new(slot, made.ModelName, obj, made.Placed.Angles));
        return slot;
    }

    /// <summary>Container treasure -> the member's choice fills the same open crate
    /// (shared box mechanics in BoxTreasure.FillCrate).</summary>
    public void Treasure(int member, int tag, int record) => boxes()?.FillCrate(member, tag, record);
}
