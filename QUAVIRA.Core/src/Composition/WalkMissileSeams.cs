using QUAVIRA.Core.Items;
using QUAVIRA.Core.Missiles;
using QUAVIRA.Core.Physics;
using QUAVIRA.Core.World;

namespace QUAVIRA.Core.Composition;

/// <summary>
/// The missiles' world seams in the composition root's terms: objects on the grid, points on
/// attach points, shots against the level's slabs, held items created, dropped and hung, and
/// the effects and sounds of explosions.
/// </summary>
public sealed class WalkMissileSeams(
    ObjectWorld world, TerrainRegistry registry, WalkLevel level, WalkItemObjects objects, LevelLine line,
    Func<QUAVIRA.Core.Items.WorldItems> worldItems, Func<QUAVIRA.Core.Items.ItemDeeds> deeds, Func<int, int> partyGroup,
    Action showMessage, QUAVIRA.Core.Creatures.IAnimationSets animations) : IMissileWorldSeams
{
    /// <summary>The explosion's sound sample.</summary>
    private const int ExplosionSound = 14;

    /// <summary>
    /// An object with no attachment set has no attach points.
    /// </summary>
    public bool HasAttach(WorldObject obj, int part) => obj.Attachments?.Has(part) ?? false;

    /// <summary>
    /// Only valid after HasAttach is true for the same part. A null attachment set throws here.
    /// </summary>
    public Vec3 AttachPoint(WorldObject obj, int part) => obj.Attachments!.PointOf(obj, part);

    /// <summary>
    /// The grid cell comes from the current Position, so unlist before the position changes and
    /// list again after.
    /// </summary>
    public void Unlist(WorldObject obj) => world.Grid.Remove(obj, obj.Position);

    public void List(WorldObject obj) => world.Grid.Add(obj, obj.Position);

    public void TerrainFollows(WorldObject obj) => registry.Move(obj, obj.Position);

    /// <summary>
    /// The end point is passed by reference, so the level line can move it.
    /// </summary>
    public int LevelHit(Vec3 from, ref Vec3 to) => line(from, ref to);

    /// <summary>
    /// Always this walk's level, never null here.
    /// </summary>
    public ILevelAreas? Areas => level;

    /// <summary>Object sweeps belong to the fight itself (<c>LevelObjectSweep</c>); this seam
    /// is never asked.</summary>
    public int ObjectSweep(WorldObject obj, Vec3 from, ref Vec3 to, bool outside, int shooter, int target, int how) =>
        throw new InvalidOperationException("the fight's own (LevelObjectSweep)");

    public int PartyGroup(int member) => partyGroup(member);

    // Items: the immediate objects' hold-or-create and the held item's drop.
    public MissileBody CreateItemObject(int kind, Vec3 at, Vec3 angles, out int number)
    {
        // Items are made as missile bodies, with none of the placing modes.
        var made = objects.Create(kind, at, angles, flies: true, mode: 0);
        // The slot number is what LeaveTerrain and ObjectDeletedTold take later.
        number = made.Slot;
        return made.Missile;
    }
    public void SetDrawingOrigin(MissileBody body, int attach)
    {
        var a = body.Object.Attachments;
        // No attachment set or an out-of-range attach index leaves the origin as it was.
        if (a is not null && attach >= 0 && attach < a.Count) { a.SetOrigin(body.Object, attach); }
    }
    public uint LeaveTerrain(MissileBody body, int number)
    {
        // The tag is read before Remove frees the slot.
        var tag = objects.Objects.Data[number];
        objects.Remove(number);
        // Returned as uint; ReturnItem turns it back into an int tag.
        return (uint)tag;
    }

    /// <summary>Hanging a held item (<c>ObjAttach</c>): a member's attach point carries it along.</summary>
    public void Attach(WorldObject to, int part, WorldObject obj) => to.Attachments?.Hang(to, part, obj);

    /// <summary>The missile sequence's clean end (<c>MISSILE_DOWNATEMPTYTERRAIN</c>): the
    /// object becomes the area's immediate item.</summary>
    public void LieInWorld(int number) => worldItems().AddToList(number);

    /// <summary>The down-at-empty-terrain sequence substitution (<c>UpdateMissileRepeatingContinue</c>).</summary>
    public int DeadDownSequence(int mon, int sequence) => animations.DeadDownAnimation(mon, sequence);

    public void ShowMessage() => showMessage();
    public void ReturnItem(int mon, uint tag) => deeds().ReturnItem(mon, (int)tag);

    /// <summary>A targeted spell's bursts at its place (<c>UsedSpellAtEmptyLand</c>).</summary>
    public void SpellBursts(int spell, int caster, int target, in Vec3 place) { }

    /// <summary>The world's explosion-effect objects (<c>CreateEffect</c>): hung once, the walks
    /// run without them.</summary>
    public WalkEffects? Effects { get; set; }

    /// <summary>The world's object sounds (<c>CreateSound</c>).</summary>
    public QUAVIRA.Core.Sound.WorldSounds? Sounds { get; set; }

    /// <summary>Splash and explosion burst objects (<c>CreateEffect</c> → the effects list's slot).</summary>
    public void Explode(int effect, Vec3 at) => Effects?.Making.Explosion(effect, at);

    /// <summary>
    /// Effect and sound are each skipped while their object is unset, independently of each other.
    /// </summary>
    public void ExplosionTold(int effect, Vec3 at, int owner, int target, int spell)
    {
        // No direction is given, and attachment -1, none, is passed to the effect maker.
        Effects?.Making.Tell(effect, at, default, at, owner, target, spell, 0, attach: -1);
        Sounds?.Point(ExplosionSound, at);
    }

    /// <summary>
    /// The headless walk keeps no per-missile notices, so these do nothing.
    /// </summary>
    public void ItemCreatedTold(int number) { }

    public void MissileTold(int number, bool on) { }
    public void MissileMovedTold(int number) { }
    public void MissileOriginTold(int number, int attach) { }
    public void MissileAttachedTold(int number, int mon, int part) { }

    /// <summary>
    /// A deleted object leaves the item objects by its slot number.
    /// </summary>
    public void ObjectDeletedTold(int number) => objects.Remove(number);

    /// <summary>
    /// The interface call forwards to the public method, which does nothing.
    /// </summary>
    void IMissileWorldSeams.SpellBursts(int spell, int caster, int target, in Vec3 place) => SpellBursts(spell, caster, target, in place);
}
