/*
 * Drives the fight's special-attack and poison steps. One item kind stuns, two creatures start at
 * 20 of 20 hit points, and a RecordingSeams keeps every Disable call and fight report.
 * SpecialAttacks is reached by casting the fight to IFightSteps, and poison through Specials and
 * TurnHarm. The tests then read the afflictions, the disabled list and the report list that each
 * step leaves behind.
 */
using QUAVIRA.Core;
using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.Fight;
using QUAVIRA.Core.Physics;
using Xunit;

namespace QUAVIRA.Tests.Core;

/// <summary>A landed blow's special attacks and the poison the specials give, through the fight
/// as the walk builds it.</summary>
public class FightSpecialAttackTests
{
    /// <summary>
    /// Victim and Attacker are creature slots. StunKind is the special's kind, its resistance index
    /// and the reported verb. StunSword is the item kind index that carries the special.
    /// </summary>
    private const int Victim = 7;
    private const int Attacker = 8;
    private const int StunKind = 1;
    private const int StunSword = 1;

    private readonly CreatureTable _table = new();
    private readonly RecordingSeams _seams = new();
    private readonly QUAVIRA.Core.Fight.Fight _fight;

    public FightSpecialAttackTests()
    {
        // Item 1 stuns on every blow, for 5 seconds and no random span.
        ItemKind[] items = [new ItemKind(), new ItemKind { Specials = [new WeaponSpecial(StunKind, 100, 0, 5)] }];
        // One GameRandom is handed to both the decisions and the fight, so they draw from the same
        // stream.
        var random = new GameRandom(12345u);
        var decisions = new CreatureDecisions(_table, null!, random, null!);
        // Only the table, party, item kinds, decisions, stream and seams are real here; the other
        // arguments are null.
        _fight = new QUAVIRA.Core.Fight.Fight(_table, null!, new Party(), null!, items, null!, decisions,
            random, _seams, null!);
        foreach (int slot in new[] { Victim, Attacker })
        {
            // Both slots are marked in use and given 20 of 20 hit points.
            _table[slot].InUse = 1;
            _table[slot].HitPoints = 20;
            _table[slot].MaxHitPoints = 20;
        }
    }

    [Fact]
    public void A_stunning_blow_holds_the_victim_for_its_seconds_and_says_so()
    {
        ((IFightSteps)_fight).SpecialAttacks(Victim, Attacker, StunSword, 0);

        // The 5 seconds land as 5000 in the Paralyzed slot, the same figure Disable is handed.
        Assert.Equal(5000, _table[Victim].Afflictions[Affliction.Paralyzed]);
        Assert.Equal([(Victim, 5000)], _seams.Disabled);
        var line = Assert.Single(_seams.Reports);
        // The effect line names the victim as Mon, the attacker as Target and the special's kind
        // as Verb.
        Assert.Equal((FightLine.Effect, Victim, Attacker, StunKind), (line.Line, line.Mon, line.Target, line.Verb));
    }

    [Fact]
    public void A_victim_wholly_resisting_the_kind_is_not_stunned()
    {
        // A resistance of 100 to the kind stops the stun outright: no affliction, no Disable call
        // and no report.
        _table[Victim].Resistances[StunKind] = 100;

        ((IFightSteps)_fight).SpecialAttacks(Victim, Attacker, StunSword, 0);

        Assert.Equal(0, _table[Victim].Afflictions[Affliction.Paralyzed]);
        Assert.Empty(_seams.Disabled);
        Assert.Empty(_seams.Reports);
    }

    [Fact]
    public void A_poison_takes_its_strength_off_the_hit_points_each_time_its_clock_comes_due()
    {
        // Strength 3 on a 30-second clock; Poison answers true when the poison takes hold.
        Assert.True(_fight.Specials.Poison(Victim, Attacker, 3, 30));

        // At a phase multiplier of 1000 the clock reads in tenths of a millisecond, so the first
        // dose comes due once about 30 seconds of game time have passed.
        _fight.TurnHarm.Timed(Victim, 29000, false, 1000f);
        // 29000 of the 30000 needed have passed, so no dose has landed yet.
        Assert.Equal(20, _table[Victim].HitPoints);
        _fight.TurnHarm.Timed(Victim, 1000, false, 1000f);
        // The next 1000 bring the total to 30000, so one dose of 3 takes 20 down to 17 and a
        // single Poisoned line is reported.
        Assert.Equal(17, _table[Victim].HitPoints);
        Assert.Equal(FightLine.Poisoned, Assert.Single(_seams.Reports).Line);
    }

    [Fact]
    public void A_dead_victim_takes_no_poison()
    {
        // With the Dead death state, Poison answers false and leaves PoisonStrength at 0.
        _table[Victim].DeathState = DeathStates.Dead;

        Assert.False(_fight.Specials.Poison(Victim, Attacker, 3, 30));
        Assert.Equal(0, _table[Victim].Afflictions[Affliction.PoisonStrength]);
    }

    /// <summary>The fight's seams, keeping what the specials ask of the world.</summary>
    private sealed class RecordingSeams : IFightSeams, ICombatLog
    {
        /// <summary>
        /// Both lists keep calls in the order they came, so the tests can assert their exact
        /// content.
        /// </summary>
        public List<(int Mon, int Ms)> Disabled { get; } = [];
        public List<FightReport> Reports { get; } = [];

        public void Disable(int mon, int ms) => Disabled.Add((mon, ms));
        /// <summary>
        /// Log returns this same object, so reports sent through the log land in Reports too.
        /// </summary>
        public ICombatLog Log => this;
        public void Report(in FightReport report) => Reports.Add(report);
        public void StateTold(int mon) { }

        /// <summary>
        /// The members below answer with fixed values (0, -1, false, true or null) or do nothing,
        /// so only Disable and the FightReport overload of Report leave a trace.
        /// </summary>
        public int MemberWeaponUnfit(int member, int target, int slot) => 0;
        public void MemberReadyWeapons(int member, int target) { }
        public int CreatureWeaponUnfit(int mon, int target, int item) => 0;
        public void CreatureReadyWeapons(int mon, int target) { }
        public ITraitQueries Traits => null!;
        public void NpcReacts(int npc, int by, int act, int argument) { }
        public int ClassLevel(int member, int cls) => 0;
        public bool WeaponReaches(int attacker, int defender, int weapon) => true;
        public int Encumbrance(int member) => 0;
        public void RevealFromShadow(int mon, int by) { }
        public void Dismount(int rider, int mount, int a, int b) { }
        public void QuestKill(int victim) { }
        public void PowerKill(int killer, int victim) { }
        public void NpcLeavesAll(int mon) { }
        public void Heal(int mon, int amount) { }
        public bool Petrify(int mon, int by, int how) => false;
        public void DrainMana(int mon, int percent) { }
        public (SlayLine Target, SlayLine Caster) Slay(int mon, int by, int how) => (SlayLine.None, SlayLine.None);
        public IAnimationSets Animations => null!;
        public void SceneAnimationTold(WorldObject o, short sequence) { }
        public int CreatureSound(int mon, int kind) => -1;
        public void Sound(int sound, int mon) { }
        public void BreakItem(int member, int slot) { }
        public void SkillTold(int member, int skill) { }
        public void Splatter(int member, int amount) { }
        public void CombatEffect(int attacker, int victim, int effect, int argument) { }
        public void LatchTold(int member) { }
        public void ScoreTold(int member) { }
        public void DropTreasure(int treasure, int mon) { }
        public IGround Ground => null!;
        public void MemberWoundSound(int member, int hurt) { }
        public int PlayerIndex(int player) => -1;
        public void RegrowItem(int mon) { }
        /// <summary>
        /// Deed and spell reports are dropped here; only FightReport is recorded.
        /// </summary>
        public void Report(in DeedReport report) { }
        public void Report(in SpellReport report) { }
        public void UseReport(int mon, int item, int slot, UseLine line) { }
        public void SpecialDeedReport(int mon, int deed, SpecialDeedLine line) { }
        public void SmashReport(int attacker, int slot) { }
        public void CastReport(int mon, int target, CastLine line, int spell) { }
        public void ShowMessages() { }
    }
}
