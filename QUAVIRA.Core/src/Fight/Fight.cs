/*
 * Builds the fight's components over one creature table, party and world, and exposes them as
 * properties. The class itself implements the step and deed interfaces that those components call
 * back through. Hurt, blood sucking, experience and special attacks go to the Damage and
 * SpecialAttacks instances. Every queue deed is passed unchanged to the effects object given to
 * the constructor. The host drives the fight through CheckQueue, which hands this object to the
 * queue.
 */
using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.PartyMovement;
using QUAVIRA.Core.Physics;
using QUAVIRA.Core.World;

namespace QUAVIRA.Core.Fight;

// The fight, composed over the monster table, the party, and the world; the host ticks the
// attack queue.
public sealed class Fight : IFightSteps, IDamageSteps, IAttackQueueDeeds, IAttackQueueEffectSeams
{
    public Fight(CreatureTable table, ObjectWorld world, Party party, PartyMotion motion,
        IReadOnlyList<ItemKind> items, FightSounds sounds, CreatureDecisions decisions, GameRandom random,
        IFightSeams seams, IAttackQueueDeeds effects, byte[]? worldStates = null)
    {
        _effects = effects;
        // Member records are shared into the table before any component is built.
        ShareMemberRecords(table, party);
        Flags = new FightFlags(worldStates);
        Book = new KillBook(motion);
        // Each component is built from ones made before it: Rules needs Queue, Landing needs
        // Flags, Damage needs Rules, Landing and Book, and TurnHarm needs Damage. The order can't
        // change. Landing and Damage also receive this object for their callbacks.
        Queue = new AttackQueue(table, world);
        Rules = new FightRules(table, party, items, Queue, random, seams);
        Landing = new BlowLanding(table, world, party, motion, items, sounds, Flags, decisions,
            random, seams, this);
        Damage = new Damage(table, party, Queue, Rules, Landing, decisions, Flags, Book, random, seams, this);
        Specials = new SpecialAttacks(table, party, items, Landing, decisions, Flags, random, seams);
        Animation = new CreatureAnimation(table, world, party, Rules, seams);
        TurnHarm = new TurnDamage(table, party, Damage, decisions, random, seams);
    }

    public FightFlags Flags { get; }
    public KillBook Book { get; }
    public AttackQueue Queue { get; }
    public FightRules Rules { get; }
    public BlowLanding Landing { get; }
    public Damage Damage { get; }
    public SpecialAttacks Specials { get; }
    public CreatureAnimation Animation { get; }
    public TurnDamage TurnHarm { get; }

    /// <summary>
    /// This interface turns Damage.Hurt's result into true when it is nonzero; IDamageSteps.Hurt
    /// returns the raw number.
    /// </summary>
    bool IFightSteps.Hurt(int victim, int amount, int attacker, int sound, int kind)
        => Damage.Hurt(victim, amount, attacker, sound, kind) != 0;

    void IFightSteps.SpecialAttacks(int victim, int attacker, int weapon, int extra)
        => Specials.Strike(victim, attacker, weapon, extra != 0);

    bool IFightSteps.HurtWroteLine() => Damage.MadeLine;

    // The damage's own steps.
    int IDamageSteps.Hurt(int victim, int amount, int attacker, int sound, int kind)
        => Damage.Hurt(victim, amount, attacker, sound, kind);

    void IDamageSteps.SuckBlood(int attacker, int victim, int amount)
        => Damage.SuckBlood(attacker, victim, amount);

    void IDamageSteps.ShareExperience(int victim, int killer)
        => Damage.ShareExperience(victim, killer);

    public bool LandBlow(int attacker, int defender, int mode) => Landing.Land(attacker, defender, mode);

    /// <summary>
    /// The handler that every queue deed below is forwarded to.
    /// </summary>
    private readonly IAttackQueueDeeds _effects;

    // The queue's deeds pass through to the host's effects.
    public void AttachItem(int mon, int item, int part) => _effects.AttachItem(mon, item, part);

    public void Sound(int sound, int mon) => _effects.Sound(sound, mon);

    public void SpellHits(int spell, int caster, int target, int at) => _effects.SpellHits(spell, caster, target, at);

    public void ShowMessage() => _effects.ShowMessage();

    public void Steal(int thief, int victim) => _effects.Steal(thief, victim);

    public void Smash(int attacker, int victim) => _effects.Smash(attacker, victim);

    public void DropFromHand(int mon, int part) => _effects.DropFromHand(mon, part);

    public void ReleaseMissile(int mon, int part, in MissileEvent missile)
        => _effects.ReleaseMissile(mon, part, in missile);

    public void MissileReleased(int mon) => _effects.MissileReleased(mon);

    public void DepleteMemberCharges(int member, int slot, int weapon, int item)
        => _effects.DepleteMemberCharges(member, slot, weapon, item);

    public void DepleteCreatureCharges(int mon, int item) => _effects.DepleteCreatureCharges(mon, item);

    public void LaunchMissile(int mon, in MissileEvent missile, WorldObject? held)
        => _effects.LaunchMissile(mon, in missile, held);

    public bool HasAttach(int mon, int attach) => _effects.HasAttach(mon, attach);

    public void StartEffect(in EffectEvent effect, int attach) => _effects.StartEffect(in effect, attach);

    // The host's tick of the attack queue.
    public void CheckQueue() => Queue.Check(this);

    /// <summary>
    /// The effect-seam members route to the public forwarders, so both interfaces reach the same
    /// effects object.
    /// </summary>
    void IAttackQueueEffectSeams.ReleaseMissile(int mon, int part, in MissileEvent missile)
        => ReleaseMissile(mon, part, in missile);

    void IAttackQueueEffectSeams.LaunchMissile(int mon, in MissileEvent missile, WorldObject? held)
        => LaunchMissile(mon, in missile, held);

    void IAttackQueueEffectSeams.StartEffect(in EffectEvent effect, int attach) => StartEffect(in effect, attach);

    // The first six creatures share the party members' records.
    private static void ShareMemberRecords(CreatureTable table, Party party)
    {
        // Covers creature slots 0 to 5. A null member leaves that table entry unshared.
        for (int member = 0; member < 6; member++)
        {
            PartyMember? record = party[member];
            if (record is not null) table[member].ShareMemberRecord(record);
        }
    }
}
