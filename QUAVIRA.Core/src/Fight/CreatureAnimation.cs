using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.Physics;
using QUAVIRA.Core.Characters;
using QUAVIRA.Core.World;

namespace QUAVIRA.Core.Fight;

/// <summary>The per-tick movement, turning and beat ending of an actor.</summary>
public sealed class CreatureAnimation
{
    private const short NeverWalksType = 33;
    private const byte LyingBit        = 0x04; // Creature.Flags bit 3
    private const byte PinnedBit       = 0x08; // Creature.Flags bit 4

    /// <summary>The turn cap, <c>MostTurn</c>.</summary>
    private const int MostTurn    = 32;
    /// <summary>The dead zone, <c>LeastTurn</c>.</summary>
    private const int LeastTurn   = 4;
    /// <summary>The added ticks, <c>HurryStep</c>.</summary>
    private const int HurryStep   = 3;
    /// <summary>The near window, <c>NearStart</c>.</summary>
    private const int NearStart   = 8;
    /// <summary>The first-frames ticks, <c>FirstFrames</c>.</summary>
    private const int FirstFrames = 100;
    /// <summary>The sleep sequence, <c>SleepSequence</c>.</summary>
    private const int SleepSequence = 172;
    /// <summary>The incantation bonus, <c>QuickBonus</c>.</summary>
    private const int QuickBonus  = 20;
    /// <summary>The minimum readied wait, <c>MinimumWait</c>.</summary>
    private const int MinimumWait = 500;
    /// <summary>The blow bit that follows the off hand, <c>FollowsOffHand</c>.</summary>
    private const byte FollowsOffHand = 0x02;
    /// <summary>The speed scale.</summary>
    private const double WaitScale = 0.0001;
    private const short NoSequence = -1;


    private readonly CreatureTable _table;
    private readonly ObjectWorld _world;
    private readonly Characters.Party _party;
    private readonly FightRules _rules;
    private readonly IFightSeams _seams;

    public CreatureAnimation(
        CreatureTable table,
        ObjectWorld world,
        Characters.Party party,
        FightRules rules,
        IFightSeams seams)
    {
        _table = table;
        _world = world;
        _party = party;
        _rules = rules;
        _seams = seams;
    }

    /// <summary>
    /// Steps the frame `ticks` times. When it passes the sequence's last frame, the pace drops back
    /// to one and ActionEnds is asked. On true, the queued sequences move up one and -1 fills the
    /// tail. Either way the frame restarts at the first frame of whatever sequence is now current.
    /// </summary>
    public void Animate(int mon, int ticks)
    {
        Creature c = _table[mon];

        // Waiting while not yet dead, and asleep, paralyzed or dying: nothing to do.
        if (c.DeathState < 3 && c.Action == 12)
        {
            // Only the waiting state (Action 12) of a creature not yet dead is frozen. A creature
            // in its death (DeathState 3) still animates so its body can fall.
            if (c.DeathState == 1 || c.Afflictions[Creatures.Affliction.Asleep] != 0
                || c.Afflictions[Creatures.Affliction.Paralyzed] != 0)
                return;
        }

        var creature = _world.CreatureObjects[mon];
        bool neverWalks = c.Type is { TypeId: NeverWalksType };

        // A body rolling over on the ground keeps turning on its own account.
        if (!creature.HasTurningObject && !neverWalks && ((c.Flags2 & MoveFlags2.Sinking) != 0
            || c.AnimSeq == _seams.Animations.DeathAnimation(mon, 25)))
            Turn(c, ticks);

        int speed = 1;

        // A hurried sequence plays several frames a tick.
        if ((c.AiFlags & 0x40000000) != 0)
        {
            speed = 3;

            // Speed 3 here is the hurried pace, three frames a tick.
            var sequence = creature.Sequences[c.AnimSeq];

            // Within its first frames the sequence jumps straight past its end.
            if (creature.Frame - sequence.First < NearStart)
                speed = FirstFrames;
            else
            {
                // Never step further than the end of the sequence.
                int remaining = sequence.Last - creature.Frame;
                // Raising to 1 keeps the frame moving even when it already sits at or past Last.
                // Example: Frame 40, Last 41 gives remaining 1, so speed 1.
                if (remaining < 1) remaining = 1;
                if (remaining < speed) speed = remaining;
            }
        }

        for (int i = 0; i < ticks; i++)
        {
            // At speed FirstFrames (100) one step lands past Last for any shorter sequence, which
            // ends it on the first tick.
            creature.Frame += speed;

            if (creature.Sequences[c.AnimSeq].Last < creature.Frame)
            {
                // Clearing the bit here means the remaining ticks of this call run at pace 1.
                c.AiFlags = c.AiFlags & ~0x40000000;   // back to the normal pace
                speed = 1;

                // The action has ended: move on to the queued sequence.
                if (ActionEnds(mon))
                {
                    if (c.AnimSeqBack != -1)
                    {
                        c.AnimSeq = c.AnimSeqBack;
                        c.AnimSeqBack = c.LaterSequences[0];
                        c.LaterSequences[0] = c.LaterSequences[1];
                        c.LaterSequences[1] = c.LaterSequences[2];
                        c.LaterSequences[2] = -1;
                    }
                }

                // This runs even when ActionEnds returned false. In that case ActionEnds has
                // already set AnimSeq itself (cases 5, 6, 16), so the frame starts at that
                // sequence's first frame.
                creature.Frame = creature.Sequences[c.AnimSeq].First;
            }
        }
    }

    /// <summary>The body turn. The step is <c>corpse_turn / 2</c>, clamped to
    /// <see cref="MostTurn"/> on either side.</summary>
    private static void Turn(Creature c, int ticks)
    {
        // Integer division truncates toward zero. Example: CorpseTurn 100 gives step 50, clamped
        // to 32; over 2 ticks the turn is 64, the angle gains 64 and CorpseTurn becomes 36.
        // CorpseTurn -7 gives step -3; one tick turns 3, which is inside LeastTurn, so nothing
        // moves.
        int step = c.CorpseTurn / 2;

        step = step > MostTurn ? MostTurn : step < -MostTurn ? -MostTurn : step;

        int turn = step * ticks;
        if (Abs(turn) <= LeastTurn) return;

        c.Angle = (float)(turn + c.Angle);

        // No corpse_turn adjustment while the body is already sinking or on
        // the ground; corpse_turn -= turn otherwise.
        if ((c.Flags2 & (MoveFlags2.Sinking | MoveFlags2.Landed)) == 0)
            c.CorpseTurn -= (short)turn;
    }

    private static int Abs(int v) => v >= 0 ? v : -v;

    /// <summary>The action end, the switch at F085:9156..9377.</summary>
    public bool ActionEnds(int mon)
    {
        // Returns true when the caller should shift the queued sequences. Returns false when
        // AnimSeq was set here and must stay.
        Creature c = _table[mon];

        // Magic used: the item the word was drawn from grows back.
        if (c.ThrownWord != 0)
            _seams.RegrowItem(mon);

        int quick = 0;

        switch (c.Action)
        {
            case 5:
            case 6:
                // Resumes what Survives interrupted: it stored the old action in ActionArg and the
                // old sequence in ActionAnimation.
                c.Action = (ushort)c.ActionArg;
                c.AnimSeq = c.ActionAnimation;
                if (c.Action == 1)
                {
                    c.Action = 0;
                    c.ActionArg = 0;
                    c.AttackHand = 0;
                    c.ActionAnimation = (short)_seams.Animations.ReadyAnimation(mon, 47);
                    c.AnimSeq = c.ActionAnimation;
                }
                // False, so the caller's queue shift cannot replace the restored sequence.
                return false;

            case 3:                                 // incantation
                if (_seams.Traits.TraitUsable(mon, 55)) quick = QuickBonus;
                if (mon < 6) quick += _party[mon].SkillLevel(Skill.Incantation);
                return Wait(mon, c, quick);

            case 2:                                 // attack
                if ((c.BlowFlags & FollowsOffHand) != 0)
                {
                    c.Action = 0;
                    c.ActionArg = 0;
                    c.AttackHand = 0;
                    c.ActionAnimation = (short)_seams.Animations.ReadyAnimation(mon, 47);
                    c.AnimSeq = c.ActionAnimation;
                    c.PhaseClock = 0;
                    return true;
                }
                if (_seams.Traits.TraitUsable(mon, 54)) quick = QuickBonus;
                if (mon < 6) quick += _party[mon].SkillLevel(Skill.Prowess);
                return Wait(mon, c, quick);

            case 4:
            case 10:
            case 15:
                return Wait(mon, c, quick);

            case 7:
                return LieDown(mon, c);

            case 14:
                c.ActionArg = (c.AiFlags & 0x8000) != 0 ? (short)-1 : (short)0x0000;
                c.Action = (ushort)c.ActionArg;
                c.AttackHand = 0;
                c.ActionAnimation = (short)_seams.Animations.ReadyAnimation(mon, 0);
                c.AnimSeq = c.ActionAnimation;
                return true;

            case 16:
                // False keeps the sleep sequence current instead of the queued one.
                c.ActionAnimation = (short)_seams.Animations.ReadyAnimation(mon, SleepSequence);
                c.AnimSeq = c.ActionAnimation;
                return false;

            default:                                // 0, 1, 8, 9, 11..13, 17+
                return true;
        }
    }

    /// <summary>The wait block at F085:93DC. <paramref name="quick"/> is the
    /// percentage taken off the action's wait, which never drops below
    /// <see cref="MinimumWait"/>.</summary>
    private bool Wait(int mon, Creature c, int quick)
    {
        // Example: wait 2000 with quick 25 gives 2000 - 500 = 1500. With quick 100 it gives 0,
        // which is raised to 500.
        int wait = _rules.ActionTimeOf(mon);
        if (c.Action == 2) wait = _rules.AdjustActionTime(mon, wait);

        // Action 12 is the waiting state tested at the top of Animate. Zeroing ActionTimer lets a
        // later wound interrupt again.
        c.Action = 12;
        c.ActionTimer = 0;

        if (quick > 0) wait -= wait * quick / FirstFrames;   // L_F085_93F9
        if (wait < MinimumWait) wait = MinimumWait;          // L_F085_93FD

        // The phase clock only ever lengthens.
        double ticks = wait * (_rules.PhaseMultiplier * (double)0.0001f);
        int phaseTicks = X87.Chop(ticks);
        // Unsigned comparison, so a shorter wait never cuts a longer clock already running.
        if ((uint)phaseTicks > c.PhaseClock) c.PhaseClock = (uint)phaseTicks;

        c.AttackHand = 0;
        c.ActionArg = 12;
        c.ActionAnimation = (short)_seams.Animations.ReadyAnimation(mon, 47);
        return true;
    }

    /// <summary>The corpse, <c>action_arg == 7</c> (F085:94D7..95b5).</summary>
    private bool LieDown(int mon, Creature c)
    {
        // The body has reached the ground: step on to the shadow.
        if (c.AnimSeq == _seams.Animations.DeadDownAnimation(mon, 26))
            _world.CreatureObjects[mon].ShadowTexture = 255;

        // AiFlags 0x10 is the dropped-rider bit set in Damage.Dies. Once the dead-down sequence is
        // queued, the body is moved to the ground height and the bit is cleared, so this happens
        // once.
        if ((c.AiFlags & 0x10) != 0 && c.AnimSeqBack == _seams.Animations.DeadDownAnimation(mon, 26))
        {
            c.Position = c.Position with { Y = _seams.Ground.AdjustBase(c.Position, 0f).Y };
            c.AiFlags = c.AiFlags & ~0x10;
        }

        // Always true, so the queue advances past the death sequence.
        return true;
    }
}
