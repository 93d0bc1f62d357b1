using System;
using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.Physics;

namespace QUAVIRA.Core.Fight;

/// <summary>
/// Poison, crushing and drowning damage dealt per tick, with no attacker behind it.
/// </summary>
public sealed class TurnDamage
{
    // Damage()'s attacker argument when nothing did the hurting - a poison, a roof, the cliff
    private const int NoAttacker      = -1;
    // no sound at all
    private const int NoSound     = -1;
    private const int NoKind    = -1;
    /// <summary>
    /// Only Drown's blow passes this.
    /// </summary>
    private const int NoEffect = -2;
    // enough to kill outright
    private const int LethalDamage        = 1000;
    // 0.0001 of a second - Mgc_Poison's tick over phase_multiplier
    private const float Tenth1000 = 0.0001f;
    // drown_with_fx's cries - sex is 1 for a woman and anything else counts as a man
    private const int FirstCry   = 679;
    private const int SecondCry = 681;

    private readonly CreatureTable _table;
    private readonly Party _party;
    private readonly Damage _damage;
    private readonly CreatureDecisions _decisions;
    private readonly GameRandom _random;
    private readonly IFightSeams _host;

    public TurnDamage(CreatureTable table, Party party, Damage damage, CreatureDecisions decisions,
        GameRandom random, IFightSeams seams)
    {
        _table = table;
        _party = party;
        _damage = damage;
        _decisions = decisions;
        _random = random;
        _host = seams;
    }

    // crush_creatures' ten sounds - a creature makes a different noise for being crushed than for anything else
    public static ReadOnlySpan<int> CrushSounds => new[] { 4, 18, 20, 566, 567, 568, 571, 572, 573, 574 };

    /// <summary>
    /// The poison tick, and the crush once it is armed: 1d5+1, or lethal damage when the
    /// creature stands on crushing ground.
    /// </summary>
    public void Timed(int mon, int gameMs, bool crushTick, float phaseMultiplier)
    {
        var c = _table[mon];
        // Poison stops working on a creature once it is down.
        if (c.DeathState == 0 && c.Afflictions[Affliction.PoisonStrength] != 0)
            Poison(mon, c, gameMs, phaseMultiplier);
        if (crushTick && (c.AiFlags & 32) != 0)
        {
            // The crush bit is cleared first, so each arming hurts only once.
            c.AiFlags &= ~32;
            int dmg = _damage.Roll(new Dice(1, 5, 1));
            // Bit 0x20000000 marks crushing ground, and kills.
            if ((c.AiFlags & 536870912) != 0) dmg = LethalDamage;
            int sound = CrushSounds[_random.Next(CrushSounds.Length)];
            // Reported only when Hurt says it did damage.
            if (_damage.Hurt(mon, dmg, NoAttacker, sound, NoKind) != 0)
            {
                _host.Log.Report(new FightReport(FightLine.Crushed, mon, NoAttacker, 0, 0, NoKind, dmg));
            }
        }
    }

    /// <summary>
    /// Mgc_Poison's tick: until the poison clock comes due, the Poisoned timer is set to the time
    /// left; then the strength is taken from the hit points, or, when that would take the last of
    /// them, the poison kills.
    /// </summary>
    private void Poison(int mon, Creature c, int gameMs, float phaseMultiplier)
    {
        // Mgc_Poison's clock, worked in double and kept as a float
        float poisonTime = (float)(phaseMultiplier * (double)Tenth1000);
        // The clock is read unsigned; at multiplier 1 a clock of 50000 comes due at 5 ms of game
        // time.
        int wanted = X87.Chop((double)(uint)c.Afflictions[Affliction.PoisonClock] * poisonTime);
        if (gameMs < wanted)
        {
            _decisions.SetAffliction(mon, (int)Affliction.PoisonClock,
                X87.Chop((double)(wanted - gameMs) / poisonTime));
            return;
        }
        // Once due, the timer restarts at the full period.
        _decisions.SetAffliction(mon, (int)Affliction.PoisonClock, c.Afflictions[Affliction.PoisonPeriod]);
        // Hit points must be strictly more than the strength; 5 hit points against strength 5 is a
        // kill.
        if ((uint)c.HitPoints > (uint)c.Afflictions[Affliction.PoisonStrength])
        {
            c.HitPoints -= (short)c.Afflictions[Affliction.PoisonStrength];
            _host.StateTold(mon);
            _host.Log.Report(new FightReport(FightLine.Poisoned, mon, NoAttacker, 0, 0, NoKind,
                c.Afflictions[Affliction.PoisonStrength]));
            return;
        }
        // Left at one so the lethal blow goes through Hurt.
        c.HitPoints = 1;
        _damage.Hurt(mon, LethalDamage, NoAttacker, NoSound, NoKind);
        // Reported only if the creature actually ended up down.
        if (c.DeathState != 0)
            _host.Log.Report(new FightReport(FightLine.PoisonKilled, mon, NoAttacker, 0, 0, NoKind, 0));
    }

    /// <summary>
    /// drown_with_fx's 1d<10% of max hp> (the die floored at 2, the bonus at 1), and the cry a
    /// party member makes for it after being hurt.
    /// </summary>
    public void Drown(int mon)
    {
        int max = _table[mon].MaxHitPoints;
        int tenth = max / 10;
        if (tenth < 2) tenth = 2;
        int dice = max / 10;
        if (dice < 1) dice = 1;
        // Max 50 rolls 1d5+5; max 15 gives a tenth of 1, so the die is held to 2 and the bonus to
        // 1: 1d2+1.
        int dmg = _damage.Roll(new Dice(1, tenth, dice));
        // Monsters, and blows that do nothing, get no line and no cry.
        if (_damage.Hurt(mon, dmg, NoAttacker, NoSound, NoEffect) == 0 || mon >= 6) return;
        _host.Log.Report(new FightReport(FightLine.Drowning, mon, NoAttacker, 0, 0, NoKind, dmg));
        _host.Sound(_party[mon].Sex == 1 ? FirstCry : SecondCry, mon);
    }
}
