/*
 * Serves the attack queue's landed deeds. Spell hits, theft and Smash go to the fight deeds, while
 * blow landing, sounds, hand drops, attachments and effects go to the inner seam. Charge spending
 * and missile launch prefer the deeds' charge and launcher objects, which are checked on each
 * call, and fall back to the inner seam when these are null. The deeds are fetched through a
 * delegate at call time, because the deeds hold these seams.
 */
using QUAVIRA.Core.Items;
using QUAVIRA.Core.Physics;
using QUAVIRA.Core.World;

namespace QUAVIRA.Core.Fight;

/// <summary>What the queue's landed deeds call on the imported rules:
/// spell blows, a parried touch's theft, Smash.</summary>
public sealed class PortedQueueDeeds : IAttackQueueDeeds, IAttackQueueEffectSeams
{
    private readonly IAttackQueueEffectSeams _inner;
    private readonly Func<FightDeeds> _deedsOf;

    /// <param name="deedsOf">Resolved at call time — the deeds hold the
    /// seams, and the two are built in either order.</param>
    public PortedQueueDeeds(IAttackQueueEffectSeams inner, Func<FightDeeds> deedsOf)
    {
        _inner = inner;
        _deedsOf = deedsOf;
    }

    /// <summary>
    /// Re-read on every access, so Charges or Launcher set on the deeds after construction take
    /// effect on the next call.
    /// </summary>
    private FightDeeds Deeds => _deedsOf();

    public void AttachItem(int mon, int item, int part) => _inner.AttachItem(mon, item, part);
    public void Sound(int sound, int mon) => _inner.Sound(sound, mon);

    public void SpellHits(int spell, int caster, int target, int at)
        => Deeds.SpellHits(spell, caster, target, at);

    public bool LandBlow(int attacker, int defender, int mode) => _inner.LandBlow(attacker, defender, mode);
    public void ShowMessage() => _inner.ShowMessage();

    /// <summary>
    /// Theft on a parried touch is handled entirely by the deeds' theft rules.
    /// </summary>
    public void Steal(int thief, int victim) => Deeds.Theft.Steal(thief, victim);
    public void Smash(int attacker, int victim) => Deeds.Use.Smash(attacker, victim);

    public void DropFromHand(int mon, int part) => _inner.DropFromHand(mon, part);
    public void ReleaseMissile(int mon, int part, in MissileEvent missile)
        => _inner.ReleaseMissile(mon, part, in missile);
    public void MissileReleased(int mon) => _inner.MissileReleased(mon);

    /// <summary>
    /// The weapon argument is used only on the inner-seam path, since SpendMember takes only
    /// member, slot and item.
    /// </summary>
    public void DepleteMemberCharges(int member, int slot, int weapon, int item)
    {
        // Read once into a local so the null check and the call use the same object.
        var charges = Deeds.Charges;
        if (charges is not null) charges.SpendMember(member, slot, item);
        else _inner.DepleteMemberCharges(member, slot, weapon, item);
    }

    public void DepleteCreatureCharges(int mon, int item)
    {
        var charges = Deeds.Charges;
        if (charges is not null) charges.SpendCreature(mon, item);
        else _inner.DepleteCreatureCharges(mon, item);
    }

    /// <summary>
    /// The held object may be null and is passed on unchanged on either path.
    /// </summary>
    public void LaunchMissile(int mon, in MissileEvent missile, WorldObject? held)
    {
        var launcher = Deeds.Launcher;
        if (launcher is not null) launcher.Launch(mon, in missile, held);
        else _inner.LaunchMissile(mon, in missile, held);
    }

    public bool HasAttach(int mon, int attach) => _inner.HasAttach(mon, attach);
    public void StartEffect(in EffectEvent effect, int attach) => _inner.StartEffect(in effect, attach);

    /// <summary>
    /// The explicit forms route the effect-seam interface to the public methods, so both interfaces
    /// share one behaviour.
    /// </summary>
    void IAttackQueueEffectSeams.ReleaseMissile(int mon, int part, in MissileEvent missile)
        => ReleaseMissile(mon, part, in missile);

    void IAttackQueueEffectSeams.LaunchMissile(int mon, in MissileEvent missile, WorldObject? held)
        => LaunchMissile(mon, in missile, held);

    void IAttackQueueEffectSeams.StartEffect(in EffectEvent effect, int attach)
        => StartEffect(in effect, attach);
}
