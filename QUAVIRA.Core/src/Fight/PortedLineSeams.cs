/*
 * Hands every spell-line seam call straight to an inner seam, except summoning, which goes to the
 * summoning rules. SummonCreatures supplies its own zeroed position and a zero fifth argument, so
 * its callers have no way to give a place.
 */
using QUAVIRA.Core.Physics;

namespace QUAVIRA.Core.Fight;

/// <summary>What the spell-line deeds need, now that the rules are ported.</summary>
public sealed class PortedLineSeams : ISpellLineSeams
{
    private readonly ISpellLineSeams _inner;
    /// <summary>
    /// Used only by SummonCreatures.
    /// </summary>
    private readonly Summoning _summoning;

    public PortedLineSeams(ISpellLineSeams inner, Summoning summoning)
    {
        _inner = inner;
        _summoning = summoning;
    }

    public void RegardTold(int npc, int member) => _inner.RegardTold(npc, member);
    public void StartEffect(int caster, int target, int effect) => _inner.StartEffect(caster, target, effect);
    public void ShadowRestored(int mon) => _inner.ShadowRestored(mon);
    public ICombatLog Log => _inner.Log;
    public Vec3? BanishPlace(int mon) => _inner.BanishPlace(mon);
    public void TeleportGroup(int mon, Vec3 to) => _inner.TeleportGroup(mon, to);
    public ILevelAreas? Areas => _inner.Areas;
    public bool SpaceFree(Vec3 at, float radius, int area) => _inner.SpaceFree(at, radius, area);
    public void ReverseShape(int member, int shape) => _inner.ReverseShape(member, shape);
    public MemberVitals ApplyShape(int member, int shape) => _inner.ApplyShape(member, shape);
    public void ShapeTold(int member) => _inner.ShapeTold(member);
    public int MemberModel(int member) => _inner.MemberModel(member);
    public void ShapeModel(int member, int model) => _inner.ShapeModel(member, model);

    /// <summary>
    /// A default, all-zero Vec3 is passed by ref. Any change Summon makes to it stays in this local
    /// and is discarded when the method returns.
    /// </summary>
    public int SummonCreatures(int caster, int kind, int count, int how)
    {
        var none = default(Vec3);
        // The count from Summon is returned to the caller as is.
        return _summoning.Summon(caster, kind, count, ref none, 0, how);
    }
}
