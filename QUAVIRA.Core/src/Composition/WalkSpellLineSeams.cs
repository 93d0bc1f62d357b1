using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.Encounters;
using QUAVIRA.Core.Fight;
using QUAVIRA.Core.Physics;
using QUAVIRA.Core.Sound;
using QUAVIRA.Core.World;
namespace QUAVIRA.Core.Composition;

/// <summary>The spell-line seams over the walk's own level, world and creatures: shapes, banishing,
/// group teleports, shadows and effects.</summary>
public sealed class WalkSpellLineSeams : ISpellLineSeams
{
    private ICombatLog _reports;
    private WalkLevel _level;
    private ObjectWorld _world;
    private CreatureTable _table;
    private Func<WalkEffects> _effects;
    private readonly MonsterAppearance _appearance;
    private readonly WalkObjectSpaceSeams _space;
    public WalkSpellLineSeams(ICombatLog reports, WalkLevel level, ObjectWorld world, CreatureTable table,
        Func<WalkEffects> effects)
    {
        _reports = reports; _level = level; _world = world; _table = table; _effects = effects;
        // The appearance and space seams are built once, from the table and level given here.
        _appearance = new MonsterAppearance(_table, new WalkAppearanceSeams(_table));
        _space = new WalkObjectSpaceSeams(_level, WalkObjectSpaceSeams.InPlay);
    }

    public RandomEncounters? Encounters { get; set; }
    public GroupTeleport? Teleports { get; set; }

    /// <summary>The members' characters; when null, shapes fall back to the creature records.</summary>
    public Party? Members { get; set; }

    // MonsterTakeShape / StopMonsterShape: shapes change the member's character sheet and are
    // reversed from it.
    public MemberVitals ApplyShape(int member, int shape)
    {
        // With no character, the shape is not applied and the vitals come straight from the
        // creature record.
        var character = Members?[member];
        if (character == null)
        {
            var record = _table[member];
            return new(record.ActionTime, record.MaxHitPoints, record.HitPoints);
        }
        // The shape is taken before the vitals are read, so the returned values are the shaped
        // ones.
        ShapeSheets.Take(character, shape);
        return new(character.RampTime, character.MaxHitPoints, character.HitPoints);
    }

    public void ReverseShape(int member, int shape)
    {
        // Without a character there is nothing to reverse, matching ApplyShape, which applied
        // nothing.
        if (Members?[member] is { } character)
            ShapeSheets.Leave(character, shape);
    }

    public void ShapeTold(int member)
    { }

    /// <summary>The walk's form models for the shapes' portraits.</summary>
    public WalkPolymorphSeams? Forms { get; set; }

    /// <summary>
    /// Model 0 without forms.
    /// </summary>
    public int MemberModel(int member) => Forms?.MemberModel(member) ?? 0;

    public void ShapeModel(int member, int model) => Forms?.Polymorph.Change(member, model);

    public void RegardTold(int npc, int member)
    { }

    /// <summary>Where a banished creature lands, or null when there is none.</summary>
    public Vec3? BanishPlace(int mon)
    {
        // The ref place is used only when BanishPlace returns true.
        Vec3 place = default;
        return Encounters is { } e && e.BanishPlace(mon, ref place) ? place : null;
    }

    /// <summary>
    /// Nothing happens without Teleports.
    /// </summary>
    public void TeleportGroup(int mon, Vec3 to) => Teleports?.Teleport(mon, to);

    /// <summary>
    /// The effects are fetched through the factory on every call.
    /// </summary>
    public void StartEffect(int caster, int target, int effect) => _effects().Making.Start(caster, target, effect);

    /// <summary>Restores a creature's shadow when it has a world object.</summary>
    public void ShadowRestored(int mon)
    {
        // A creature without a world object gets no shadow change.
        if (_world.CreatureObjects.TryGetValue(mon, out var wo))
            _appearance.SetShadow(mon, wo);
    }

    public ICombatLog Log => _reports;
    public ILevelAreas Areas => _level;

    /// <summary>Banish-landing placement: the placement pass's interference rule
    /// (ObjectSpace.IsFree) over the walk's footprint models.</summary>
    public bool SpaceFree(Vec3 at, float radius, int area)
        => ObjectSpace.IsFree(at, radius, _space.Interior(area), _world.Grid, _table, _space);

    /// <summary>
    /// Always throws InvalidOperationException, so summoning must not come through these seams.
    /// </summary>
    public int SummonCreatures(int caster, int kind, int count, int how)
        => throw new InvalidOperationException("the fight's own (Summoning)");
}
