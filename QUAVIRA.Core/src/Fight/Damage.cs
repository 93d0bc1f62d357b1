using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.Physics;
using QUAVIRA.Core.Characters;

namespace QUAVIRA.Core.Fight;

/// <summary>
/// Damage, the killing bookkeeping and a hero dying: the
/// hurt routine, reflection, the blood, death, the killer's reward, the
/// surviving wound and the forced suicide.
/// </summary>
public sealed class Damage
{
    private readonly CreatureTable    _table;
    private readonly Characters.Party _party;
    private readonly AttackQueue _queue;
    private readonly FightRules    _rules;
    private readonly BlowLanding _landing;
    private readonly CreatureDecisions _decisions;
    private readonly FightFlags _flags;
    private readonly KillBook _book;
    private readonly GameRandom _random;
    private readonly IFightSeams _seams;
    private readonly IDamageSteps _steps;

    /// <summary>No attacker.</summary>
    private const int NoAttacker = -1;
    /// <summary>No sound.</summary>
    private const int NoSound    = -1;
    /// <summary>The kind that shows no blood and makes no death sounds.</summary>
    private const int NoEffect   = -2;
    /// <summary>The two classes answered by a reflected hurt and doubling experience.</summary>
    private const short ClassGhostA = 2;
    private const short ClassGhostB = 3;
    /// <summary>The class whose blood cannot be drunk.</summary>
    private const short ClassUndead = 6;
    /// <summary>The bright orange splat.</summary>
    private const int HurtEffect   = 29;
    private const int BloodEffect1 = 34;
    private const int BloodEffect2 = 35;
    private const int BloodEffect3 = 42;
    /// <summary>The dead state.</summary>
    private const short DeathDead = 3;
    private const byte HoverBit  = 0x20;
    private const byte LandedBit = 0x04;
    private const byte MovedBit  = 0x02;
    /// <summary>The thud of a body hitting the ground.</summary>
    private const int DeathThud = 3;
    /// <summary>The two voices of a creature — the wound grunt and the death growl.</summary>
    private const int WoundVoice = 2;
    private const int DeathVoice = 3;
    /// <summary>No walk sequence.</summary>
    private const int NoSequence = 250;
    /// <summary>The body's turn speed, rand(768) - 384.</summary>
    private const int BodyTurnRange = 768;
    private const int BodyTurnHalf  = 384;
    /// <summary>The sink and rest times.</summary>
    private const int BodySinkMs = 2000;
    private const int BodyRestMs = 5000;
    /// <summary>The NPC kill path's status.</summary>
    private const byte KillCounting = 2;
    /// <summary>The two mount kinds that keep the rider's flag clear.</summary>
    private const byte RiderMountKind  = 64;
    private const byte RiderMountKind2 = 1;
    private const double WaitScale        = 0.0001;
    /// <summary>The cheated-death and last-stand replies, 131 and 163.</summary>
    private const int CheatedDeathLine = 131;
    private const int LastStandLine    = 163;

    public Damage(
        CreatureTable table,
        QUAVIRA.Core.Characters.Party party,
        AttackQueue queue,
        FightRules rules,
        BlowLanding landing,
        CreatureDecisions decisions,
        FightFlags flags,
        KillBook book,
        GameRandom random,
        IFightSeams seams,
        IDamageSteps steps)
    {
        _table = table;
        _party = party;
        _queue = queue;
        _rules = rules;
        _landing = landing;
        _decisions = decisions;
        _flags = flags;
        _book = book;
        _random = random;
        _seams = seams;
        _steps = steps;
    }

    /// <summary>The hurt routine. Returns the damage done.</summary>
    public int Hurt(int mon, int amount, int attacker, int sound, int kind)
    {
        // Reset before any early return, so a hurt that does nothing leaves MadeLine false and
        // SurvivalLine 0.
        MadeLine = false;
        SurvivalLine = 0;

        if (mon == NoAttacker) return 0;
        Creature c = _table[mon];
        bool died = false;

        // Not alive, or unhurtable.
        if (c.HitPoints <= 0 || _landing.Invulnerable(mon, kind)) return 0;

        // The unclamped amount is returned. Example: 30 against 10 points returns 30 but takes
        // only 10.
        int reportedDamage = amount;

        // Members wear their blood on their clothes.
        if (mon is >= 0 and < 6 && amount > 0)
            _seams.Splatter(mon, amount);

        // A living attacker may have the hurt reflected back at it.
        if (attacker >= 0 && mon != attacker
            && _table[attacker].InUse != 0
            && _table[attacker].DeathState == 0)
            Reflection(mon, amount, attacker, sound, kind);

        // Clamp to what was left.
        if (amount > c.HitPoints) amount = c.HitPoints;
        // Reflection and the blood splatter above already used the unclamped amount.
        c.HitPoints -= (short)amount;

        // The drain.
        if (_flags.VampireDrain && (c.AiFlags & 0x02000000) == 0)
            _steps.SuckBlood(attacker, mon, amount);

        // Cheating death and last stand, before the test below.
        if (c.HitPoints <= 0)
        {
            // Status bit 128 saves only once because it is cleared. Setting died makes MadeLine
            // true although the victim lives.
            if ((c.Status & 128) != 0)
            {
                c.HitPoints = 1;
                c.Status = (byte)(c.Status & ~128);
                died = true;
                SurvivalLine = CheatedDeathLine;
            }
            else if (_seams.Traits.HasTrait(mon, 58)
                     && amount > 1
                     && _random.Next(100) > 50)
            {
                // The last stand can fire on every hurt while the trait holds, but never on a
                // 1-point hurt.
                c.HitPoints = 1;
                died = true;
                SurvivalLine = LastStandLine;
            }
        }

        // The blood shown at the victim.
        if (kind != NoEffect)
            _seams.CombatEffect(attacker, mon, BloodEffect(c), NoSound);

        // A killed victim always reports MadeLine, whether or not a survival line was set.
        if (c.HitPoints <= 0) { Dies(mon, c, attacker, sound, kind); died = true; }
        else                  Survives(mon, c, attacker, sound);

        if (mon < 6)
        {
            // The member's own points follow the creature by hand.
            c.MemberHitPoints = c.HitPoints;

            // Dies already sets DeathState 3 on the creature; a member also gets Petrified 3.
            if (c.MemberHitPoints <= 0)
            {
                _party[mon].Petrified = 3;
                c.DeathState = DeathDead;
            }

            _book.PanelStale[mon] = true;
        }

        _seams.StateTold(mon);

        MadeLine = died;
        return reportedDamage;
    }

    /// <summary>Whether the last hurt killed or nearly killed its victim.</summary>
    public bool MadeLine { get; private set; }

    /// <summary>The survival line, 131 or 163 depending on which
    /// state saved the victim from death.</summary>
    public int SurvivalLine { get; private set; }

    /// <summary>The hurt given back: a backlash returns about half of the blow,
    /// and a usable ability against a ghost class about a quarter; both add up.</summary>
    private void Reflection(int mon, int amount, int attacker, int sound, int kind)
    {
        // The reflected hurt names no attacker, so it cannot be reflected again. Example: a 20
        // backlash returns 11 plus rand(10). A 3 against a ghost class has quarter 0, so it
        // returns exactly 1.
        int reflect1 = 0;

        // A backlash: half of it back.
        if ((_table[mon].Status & 0x08) != 0)
        {
            int half = amount / 2;
            reflect1 = half + 1 + _random.Next(half);
        }

        int reflect2 = 0;

        // The ability answering a ghost class.
        if (_seams.Traits.TraitUsable(mon, 17)
            && _table[attacker].Type is { Class: ClassGhostA or ClassGhostB })
        {
            int quarter = amount / 4;
            reflect2 = quarter + 1 + _random.Next(quarter);
        }

        if (reflect1 != 0)
            _steps.Hurt(attacker, reflect2 + reflect1, NoAttacker, sound, kind);
        else if (reflect2 != 0)
            _steps.Hurt(attacker, reflect2, NoAttacker, sound, kind);
    }

    /// <summary>The blood colour of the struck: by its blood kind, else the
    /// hurt splat, one brighter while it lives.</summary>
    private static int BloodEffect(Creature c)
    {
        // A living victim without a blood kind shows 30; a dead one shows 29. Blood kinds 1..3
        // override both.
        int colour = (c.HitPoints > 0 ? 1 : 0) + HurtEffect;
        return c.Type?.Blood switch
        {
            1 => BloodEffect1,
            2 => BloodEffect2,
            3 => BloodEffect3,
            _ => colour,
        };
    }

    private void Dies(int mon, Creature c, int attacker, int sound, int kind)
    {
        if ((c.Flags & MoveFlags.Hover) != 0)
        {
            // A flier coming down.
            c.Flags  = (MoveFlags)((byte)c.Flags  & ~HoverBit);
            c.Flags2 = (MoveFlags2)((byte)c.Flags2 | LandedBit);
        }

        c.Flags2 = (MoveFlags2)((byte)c.Flags2 & ~MovedBit);

        // The creature is taken off the attack queue before its action becomes the corpse action.
        _queue.RemoveCreature(mon, false, _seams);

        // Action 7 sends ActionEnds to LieDown when the death sequence ends.
        c.Action    = 7;
        c.ActionArg = 7;
        c.PhaseClock = 0;

        // Killed: sleep, paralysis and the poison clock are cleared.
        c.Afflictions[Creatures.Affliction.Asleep] = 0;
        if (mon < 6) c.MemberAfflictions[Creatures.Affliction.Asleep] = 0;
        c.Afflictions[Creatures.Affliction.Paralyzed] = 0;
        if (mon < 6) c.MemberAfflictions[Creatures.Affliction.Paralyzed] = 0;
        c.Afflictions[Creatures.Affliction.PoisonClock] = 0;
        if (mon < 6) c.MemberAfflictions[Creatures.Affliction.PoisonClock] = 0;

        // The spin is centred on zero. Turn then applies half of it per tick, capped at 32.
        c.CorpseTurn = (short)(_random.Next(BodyTurnRange) - BodyTurnHalf);

        // LieDown compares AnimSeq and AnimSeqBack against this same dead-down sequence.
        int deadDown = _seams.Animations.DeadDownAnimation(mon, 26);
        _seams.Animations.PlayAnimation(
            mon, _seams.Animations.DeathAnimation(mon, 25), deadDown, -1, -1);

        // A kill with effects plays its sound and then thuds.
        if (kind != NoEffect)
        {
            if (sound != NoSound) _seams.Sound(sound, mon);
            _seams.Sound(DeathThud, mon);
        }

        // A kill has him cry out as he dies.
        Cry(mon, false, DeathVoice);

        // Killed while riding: thrown off the mount.
        if (c.Riding != -1)
        {
            Creature mount = _table[c.Riding];
            // The bit survives only when the mount is not in DeathState 2 and is of neither rider
            // kind. LieDown then drops the body to the ground.
            c.AiFlags |= 16;                       // a dropped rider
            if (mount.DeathState == 2) c.AiFlags &= ~16;

            if (mount.Type is { } mountType
                && ((mountType.KindFlags & RiderMountKind) != 0
                    || (mountType.KindFlags2 & RiderMountKind2) != 0))
                c.AiFlags &= ~16;

            _seams.Dismount(mon, c.Riding, 0, 1);
        }

        c.HitPoints = 0;
        // DeathState is set before Reward, so ShareExperience skips a dead member both for credit
        // and for pay.
        c.DeathState = 3;

        // No reward for a kill flagged as not counting.
        if ((c.AiFlags & 0x02000000) == 0) Reward(mon, c, attacker);

        // The book tracks friendly creatures, so a killed one is
        // marked on it and leaves everyone.
        if (c.Species != 0)
        {
            // The book stores the DeathState, 3, for that species.
            _book.NpcStatus[c.Species] = c.DeathState;
            _seams.NpcLeavesAll(mon);
        }

        // The body sinks into the ground over two seconds. The rest height
        // is an absolute altitude: the ground less the body's height.
        float groundY = _seams.Ground.AdjustBase(c.Position, 0f).Y;
        // The rest height is computed once at death; a later ground change does not move it.
        c.SinkClock = BodySinkMs;
        c.RiseLimit = groundY - c.Height;
        c.FallStart = BodyRestMs;
    }

    /// <summary>The killer's reward: the member's kill count, the quest and power
    /// hooks, the shared experience and a monster's treasure.</summary>
    private void Reward(int mon, Creature c, int attacker)
    {
        if (attacker >= 0 && attacker < 6)
        {
            if (_book.Latched[attacker] != 0) _seams.LatchTold(attacker);

            // The killer is added to the damagers even if it never hurt the victim before, so
            // ShareExperience counts it.
            c.Damagers |= (byte)(1 << attacker);

            var member = _party[attacker];
            if ((member.CountFlags & 2) != 0)
            {
                member.Kills++;
                // The host of a shared fight tells a remote player's kill.
                if (_book.MultiPlayer && _book.Controller
                    && _book.LocalPlayer != _table[attacker].Player)
                    _seams.ScoreTold(attacker);
            }
        }

        _seams.QuestKill(mon);
        _seams.PowerKill(attacker, mon);

        // The killers' share of the experience; reset the
        // damagers set so the next one counts again.
        _steps.ShareExperience(mon, attacker);
        // Zeroed after sharing, so a second payout for this victim gives nothing.
        c.ExperienceValue = 0;
        c.Damagers = 0;

        if (mon >= 6)
        {
            // Only a monster leaves a treasure.
            CreatureType? type = c.Type;
            if (type is not null) _seams.DropTreasure(type.Treasure, mon);
        }
    }

    /// <summary>Hurt but not dying: the sleeper wakes, the action is
    /// interrupted by a wound, and a monster turns on its attacker.</summary>
    private void Survives(int mon, Creature c, int attacker, int sound)
    {
        // A paralyzed sleeper stays asleep.
        if (c.Afflictions[Creatures.Affliction.Asleep] != 0 && c.Afflictions[Creatures.Affliction.Paralyzed] == 0)
        {
            c.Afflictions[Creatures.Affliction.Asleep] = 0;

            if (mon < 6) c.MemberAfflictions[Creatures.Affliction.Asleep] = 0;

            // Act again no later than one normal wait from now.
            int hurry = X87.Chop(
                _rules.ActionTimeOf(mon) * (_rules.PhaseMultiplier * (double)0.0001f));
            // Unsigned comparison, so a wake-up only ever shortens the wait.
            if ((uint)hurry < c.PhaseClock) c.PhaseClock = (uint)hurry;
        }

        // One wound interrupts, not stacks — a second hurt while the first
        // is still playing changes nothing, but the sound and the voice below
        // still run.
        if (c.ActionTimer < 1)
        {
            // Wait resets ActionTimer to 0, so a new interruption is allowed after the next wait.
            c.ActionTimer++;

            // Remember what was interrupted, so it can be resumed.
            if (c.Action != 6 && c.Action != 5)
            {
                // Skipped for Actions 5 and 6, which keeps the first saved sequence rather than
                // the wound sequence.
                c.ActionAnimation = c.AnimSeq;
                if (c.AnimSeq == NoSequence)
                    c.AnimSeq = (short)_seams.Animations.ReadyAnimation(mon, 0);
            }
            c.Action = 6;

            // Mid-stroke, the rest of the stroke is thrown away.
            if (c.ActionArg == 2)
            {
                int blow   = _queue.ResetDeeds(mon);
                int shot   = _queue.ResetMissiles(mon);
                int strike = _queue.ResetKeyEvents(mon);
                _queue.ResetSounds(mon);

                // Nothing left in the queue: stand up.
                if (blow == NoAttacker && shot == blow && strike == shot)
                    c.ActionAnimation = (short)_seams.Animations.ReadyAnimation(mon, 47);
            }
            else if (c.ActionArg is 3 or 4)
            {
                // Same for a spell being cast.
                int word = _queue.ResetEffects(mon);
                _queue.ResetSounds(mon);
                if (word == NoAttacker)
                    c.ActionAnimation = (short)_seams.Animations.ReadyAnimation(mon, 47);
            }

            int hurt = _seams.Animations.WoundAnimation(mon, 20);
            _seams.Animations.PlayAnimation(
                mon, hurt, _seams.Animations.ReadyAnimation(mon, 47), -1, -1);
        }

        if (sound != NoSound) _seams.Sound(sound, mon);

        // Every hit draws a wounded call.
        Cry(mon, true, WoundVoice);

        // A member's hit is credited to him, and a hurt monster turns on its
        // attacker when it has no target yet.
        if (attacker >= 0 && attacker < 6)
            c.Damagers |= (byte)(1 << attacker);

        if (attacker >= 0 && mon >= 6)
        {
            // TargetFlag is set even when the monster already has a target; only the target itself
            // is kept.
            c.TargetFlag = 1;
            if (c.Target == NoAttacker) _decisions.SetTarget(mon, attacker, 1);
        }
    }

    /// <summary>A wounded or dying call: the member's wound sound, else the
    /// creature's own voice when it has one.</summary>
    private void Cry(int mon, bool hurt, int voice)
    {
        if (mon is >= 0 and < 6) { _seams.MemberWoundSound(mon, hurt ? 1 : 0); return; }
        if (mon >= 6)
        {
            int sound = _seams.CreatureSound(mon, voice);
            if (sound != 0) _seams.Sound(sound, mon);
        }
    }

    /// <summary>The drink from a living victim: <paramref name="amount"/> of blood
    /// back into the attacker's own points.</summary>
    public void SuckBlood(int attacker, int victim, int amount)
    {
        // Hurt passes attacker -1 for reflected and suicidal hurts; those end here.
        if (attacker < 0) return;
        Creature c = _table[attacker];
        if (c.InUse == 0 || c.DeathState != 0 || c.MaxHitPoints == c.HitPoints
            || !_seams.Traits.TraitUsable(attacker, 43)) return;

        // A victim with a blood kind or of the undead class cannot be drunk from.
        if (_table[victim].Type is { } victimType
            && (victimType.Blood != 0 || victimType.Class == ClassUndead)) return;
        if (amount == 0) return;

        // The flag is up only during Heal, so the heal can be told apart from others.
        _flags.VampireHeal = true;
        _seams.Heal(attacker, amount);
        _flags.VampireHeal = false;
    }

    /// <summary>The killers' share. The experience is split between the players
    /// behind the living damagers, then between their living members; a ghost
    /// class doubles it for one ability, and another adds a tenth.</summary>
    public void ShareExperience(int victim, int killer)
    {
        // Example: ExperienceValue 300 with two named players gives 150 each. A player with three
        // living members gives each 50. With the ghost class and trait 44 that becomes 100, and
        // trait 35 adds 10 for 110. Living members of a named player are paid even if they never
        // hurt the victim. A damager whose PlayerIndex is -1 gets statistics but names nobody.
        Creature c = _table[victim];
        bool doubles = c.Type is { Class: ClassGhostA or ClassGhostB };

        // The players who may be paid, and each damager's tally.
        var share = new byte[6];
        int named = 0;
        for (int i = 0; i < 6; i++)
        {
            if ((c.Damagers & (1 << i)) == 0) continue;
            if (_table[i].InUse == 0 || _table[i].DeathState != 0) continue;
            int candidate = _seams.PlayerIndex(_table[i].Player);
            if (candidate != -1 && share[candidate] == 0) { share[candidate] = 1; named++; }

            QUAVIRA.Core.Characters.PartyMember mine = _party[i];
            if (i == killer) mine.FinalBlows++; else mine.Assists++;
            if (victim is >= 0 and < 6) mine.MemberKills++;
            if (c.Species != 0) mine.NpcKills++;
        }

        if (named < 1) return;            // no player named, so nobody is paid

        // Integer division drops the remainder.
        int each = c.ExperienceValue / named;

        // How many members stand behind each named share, so a share
        // given to two of our members splits between them.
        var head = new byte[6];
        for (int i = 0; i < 6; i++)
        {
            if (_table[i].InUse == 0 || _table[i].DeathState != 0) continue;
            int which = _seams.PlayerIndex(_table[i].Player);
            if (which != -1 && share[which] != 0) head[which]++;
        }

        for (int i = 0; i < 6; i++)
        {
            if (_table[i].InUse == 0 || _table[i].DeathState != 0) continue;
            int which = _seams.PlayerIndex(_table[i].Player);
            if (which == -1 || share[which] == 0) continue;

            // head[which] is at least 1 here, because this member counted itself.
            int portion = each / head[which];
            if (doubles && _seams.Traits.HasTrait(i, 44)) portion += portion;
            if (_seams.Traits.HasTrait(i, 35)) portion += portion / 10;

            _book.ExperienceOwed[i] += portion;
        }
    }

    /// <summary>A creature killed outright without an attacker. When
    /// <paramref name="show"/> holds and the killing hurt made a line, the
    /// death is told about too.</summary>
    public void Suicide(int mon, bool show)
    {
        Creature c = _table[mon];
        // One point passes Hurt's alive test. Clearing Status removes the cheat-death bit (128)
        // and the backlash bit (0x08), so the 1000 hurt kills.
        c.HitPoints = 1;                         // always left on 1

        c.AiFlags = c.AiFlags & ~0x04;
        c.Status  = 0;
        c.Status2 = 0;
        // With no damagers, ShareExperience names no player and pays nobody.
        c.Damagers = 0;

        // The hurt entered here names no attacker.
        _steps.Hurt(mon, 1000, NoAttacker, NoSound, -1);

        if (show && MadeLine)
        {
            ICombatLog log = _seams.Log;
            var report = new FightReport(FightLine.Death, mon, -1, 0, 0, -1, 0);
            log.Report(in report);
        }
    }

    public int Roll(Dice dice)
    {
        return dice.Roll(_random);
    }

    /// <summary>The dice weakened for a tired member — a tenth of the sides and
    /// the bonus taken off per fatigue step, up to ten steps.</summary>
    public Dice Tire(int member, Dice dice)
    {
        if (member < 0 || member >= 6) return dice;

        // Example: Fatigue 50 with limit 100 gives step 5, so 2d8+4 becomes 2d4+2. At step 10 the
        // sides reach 0, so 2d8 becomes 1d2.
        int step = _table[member].Fatigue * 10 / _party[member].FatigueLimit;
        step = step < 0 ? 0 : step > 10 ? 10 : step;

        int sides = dice.Sides - dice.Sides * step / 10;
        int count = dice.Count;
        if (sides < 2) { sides = count; count = 1; }             // F077:4a8f

        // A bonus that ends below 1, including any negative bonus, becomes 0.
        int bonus = dice.Bonus - dice.Bonus * step / 10;
        return new Dice(count, sides, bonus < 1 ? 0 : bonus);    // F077:4aa5
    }
}
