/*
 * Answers missile launch and flight calls, preferring local objects over the inner world seam
 * where they exist. Attachment queries and changes use the object's own Attachments when set. The
 * level object sweep, item-return deeds and bomb-spell delegate are used when supplied, and
 * otherwise each call falls through to the inner seam. Missile hits and queued deeds go to the
 * fight's landing and queue, and item-spell lookups go to the spell rules. The explicit members at
 * the end route both interfaces' LandMissile and SpellBursts to the same public methods.
 */
using QUAVIRA.Core.Items;
using QUAVIRA.Core.Missiles;
using QUAVIRA.Core.Physics;

namespace QUAVIRA.Core.Fight;

/// <summary>What the launch and flight deeds need: the imported blow landing
/// behind the flight's own damage and motion.</summary>
public sealed class PortedMissileSeams : IMissileSeams, IMissileWorldSeams
{
    private readonly IMissileWorldSeams _inner;
    private readonly Fight _fight;
    private readonly SpellRules _spells;
    /// <summary>
    /// Optional; when it is null, ObjectSweep falls back to the inner seam.
    /// </summary>
    private readonly LevelObjectSweep? _sweep;
    private readonly ItemDeeds? _itemDeeds;
    private readonly Action<int, int, int, Vec3>? _bombSpell;

    public PortedMissileSeams(IMissileWorldSeams inner, Fight fight, SpellRules spells,
        LevelObjectSweep? sweep = null, ItemDeeds? itemDeeds = null,
        Action<int, int, int, Vec3>? bombSpell = null)
    {
        _inner = inner;
        _fight = fight;
        _spells = spells;
        _sweep = sweep;
        _itemDeeds = itemDeeds;
        _bombSpell = bombSpell;
    }

    /// <summary>
    /// Decided per object: the inner seam is asked only for objects whose Attachments is null.
    /// </summary>
    public bool HasAttach(WorldObject obj, int part)
        => obj.Attachments is { } a ? a.Has(part) : _inner.HasAttach(obj, part);

    public Vec3 AttachPoint(WorldObject obj, int part)
        => obj.Attachments is { } a ? a.PointOf(obj, part) : _inner.AttachPoint(obj, part);

    public void Unlist(WorldObject obj) => _inner.Unlist(obj);
    public void List(WorldObject obj) => _inner.List(obj);
    public void TerrainFollows(WorldObject obj) => _inner.TerrainFollows(obj);
    public int LevelHit(Vec3 from, ref Vec3 to) => _inner.LevelHit(from, ref to);
    public ILevelAreas? Areas => _inner.Areas;

    /// <summary>
    /// With a sweep, the object argument is dropped and fixed factors of 1f, 1f are passed. Without
    /// one, the inner seam gets every argument. Either way, to may be changed through ref.
    /// </summary>
    public int ObjectSweep(WorldObject obj, Vec3 from, ref Vec3 to, bool outside,
        int shooter, int target, int how) => _sweep is not null
            ? _sweep.Sweep(from, ref to, 1f, 1f, outside, shooter, target, how)
            : _inner.ObjectSweep(obj, from, ref to, outside, shooter, target, how);

    public int PartyGroup(int member) => _inner.PartyGroup(member);

    public MissileBody? CreateItemObject(int kind, Vec3 at, Vec3 angles, out int number)
        => _inner.CreateItemObject(kind, at, angles, out number);

    /// <summary>
    /// Both conditions must hold. Example: attach -1 on an object that has attachments still goes
    /// to the inner seam.
    /// </summary>
    public void SetDrawingOrigin(MissileBody body, int attach)
    {
        if (body.Object.Attachments is { } a && attach >= 0) a.SetOrigin(body.Object, attach);
        else _inner.SetDrawingOrigin(body, attach);
    }

    public uint LeaveTerrain(MissileBody body, int number) => _inner.LeaveTerrain(body, number);

    public void Attach(WorldObject to, int part, WorldObject obj)
    {
        if (to.Attachments is { } a) a.Hang(to, part, obj);
        else _inner.Attach(to, part, obj);
    }

    public void LieInWorld(int number) => _inner.LieInWorld(number);

    public int DeadDownSequence(int mon, int sequence) => _inner.DeadDownSequence(mon, sequence);

    /// <summary>
    /// Goes onto the fight's attack queue as a deed, not to the inner seam.
    /// </summary>
    public void QueueEvent(int mon, int sequence, int target, int deed, int argument)
        => _fight.Queue.AddDeed(mon, sequence, target, deed, argument);

    /// <summary>
    /// The hit is passed by in reference straight to the fight's blow landing, and its result is
    /// returned unchanged.
    /// </summary>
    public int LandMissile(int shooter, int target, int end, in BlowLanding.MissileHit hit)
        => _fight.Landing.LandMissile(shooter, target, end, in hit);

    public void ShowMessage() => _inner.ShowMessage();

    /// <summary>
    /// The uint tag is cast to int for the item deeds, so tags above int.MaxValue arrive negative;
    /// the inner seam keeps the uint.
    /// </summary>
    public void ReturnItem(int mon, uint tag)
    {
        if (_itemDeeds is not null) _itemDeeds.ReturnItem(mon, (int)tag);
        else _inner.ReturnItem(mon, tag);
    }

    /// <summary>
    /// The spell rules object serves as the item-spell index.
    /// </summary>
    public IItemSpellIndex? ItemSpells => _spells;

    /// <summary>
    /// When no bomb delegate was given, a lambda forwarding to the inner seam is built on each call
    /// and invoked at once.
    /// </summary>
    public void SpellBursts(int spell, int caster, int target, in Vec3 place)
        => (_bombSpell ?? ((s, c, t, p) => _inner.SpellBursts(s, c, t, p)))(spell, caster, target, place);

    public void Explode(int effect, Vec3 at) => _inner.Explode(effect, at);

    public void ExplosionTold(int effect, Vec3 at, int owner, int target, int spell)
        => _inner.ExplosionTold(effect, at, owner, target, spell);

    public void ItemCreatedTold(int number) => _inner.ItemCreatedTold(number);
    public void MissileTold(int number, bool on) => _inner.MissileTold(number, on);
    public void MissileMovedTold(int number) => _inner.MissileMovedTold(number);
    public void MissileOriginTold(int number, int attach) => _inner.MissileOriginTold(number, attach);
    public void MissileAttachedTold(int number, int mon, int part)
        => _inner.MissileAttachedTold(number, mon, part);
    public void ObjectDeletedTold(int number) => _inner.ObjectDeletedTold(number);

    /// <summary>
    /// Explicit implementation so that callers through either interface reach the same public
    /// method.
    /// </summary>
    int IMissileSeams.LandMissile(int shooter, int target, int end, in BlowLanding.MissileHit hit)
        => LandMissile(shooter, target, end, in hit);

    void IMissileWorldSeams.SpellBursts(int spell, int caster, int target, in Vec3 place)
        => SpellBursts(spell, caster, target, in place);
}
