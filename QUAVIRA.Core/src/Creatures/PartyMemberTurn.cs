using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Fight;
using QUAVIRA.Core.Physics;
using QUAVIRA.Core.PartyMovement;
using QUAVIRA.Core.Walking;
using QUAVIRA.Core.World;

namespace QUAVIRA.Core.Creatures;

/// <summary>
///   One party member's whole turn, the port of Monster::RunPartyAI ordered phase for phase: head
///   and paper-doll sense, effect countdowns, animation and blink, vanish, orders and queued
///   deeds, the dead, afflictions, and the walk with its end-of-turn passes. The walking and the
///   human animation moves are reached only through seams.
/// </summary>
/// <remarks>
///   The sense pass is reached once for the member and again for a mount it is riding.
/// </remarks>
public sealed class PartyMemberTurn
{
    private CreatureTable _table;

    private ObjectWorld _world;

    private PartyMotion _party;

    private CreatureDecisions _decisions;

    private CreatureTurn _turn;

    private GameRandom _random;

    private IMemberTurnSeams _seams;

    /// <summary>
    ///   The moved bit in Creature::Flags2 (1 << 1), cleared at the top of every member turn.
    /// </summary>
    private const byte MovedBit = 2;

    /// <summary>
    ///   The ready mode the latch release guards on.
    /// </summary>
    private const int LatchReadyMode = 30;

    /// <summary>
    ///   The creature slot inside a creature handle, the low half of latched ids.
    /// </summary>
    private const int LatchSlotMask = 0xffff;

    /// <summary>
    ///   The human idle animation whose end restarts the ready bob.
    /// </summary>
    private const int ReadyIdleAnimation = 47;

    /// <summary>
    ///   The pause between ready-bob repeats in game milliseconds.
    /// </summary>
    private const int ReadyWaitMs = 3000;

    /// <summary>
    ///   The lethal-poison damage of the authority pass, well past any character's hit points.
    /// </summary>
    private const int LethalDamage = 1000;

    /// <summary>
    ///   The wall bit (1 << 3) of a move's collision result.
    /// </summary>
    private const int WallSlidBit = 8;

    /// <summary>
    ///   The queued-action kinds: spell, use item, fight, hide, bite, steal and special.
    /// </summary>
    private const int DeedSpell = 16;

    private const int DeedUse = 17;

    private const int DeedFight = 21;

    private const int DeedHide = 25;

    private const int DeedBite = 29;

    private const int DeedSteal = 34;

    private const int DeedSpecial = 70;

    /// <summary>
    ///   The queued-action none-marker.
    /// </summary>
    private const short NoDeed = -1;

    /// <summary>
    ///   Bit zero of a queued deed's flags: the deed stays queued after it ran.
    /// </summary>
    private const byte DeedKept = 1;

    /// <summary>
    ///   The phase rate of the countdowns: a tenth of a thousandth per millisecond of phase
    ///   multiplier.
    /// </summary>
    private const float Tenth1000 = 0.0001f;

    /// <summary>
    ///   X87SetMoveBudget's per-speed millisecond factor: a ramp's allowance is the walking speed
    ///   times this many milliseconds with the doubler on.
    /// </summary>
    private const double BudgetPerSpeed = 16.0;

    /// <summary>
    ///   X87SetMoveBudget's doubler factor.
    /// </summary>
    private const double BudgetDouble = 2.0;

    /// <summary>
    ///   The member slots at the start of the creature table.
    /// </summary>
    private const int MemberCount = 6;

    private const int IdleAction = 0;

    private const int RoamAction = 1;

    private const int DisabledAction = 12;

    private const int ObscuredFlag = 0x2;

    private const int AlwaysBreathingFlag = 0x4;

    private const int CrushableFlag = 0x20;

    private const int IgnoreFlag = 0x40;

    private const int RestingFlag = 0x8000;

    private const int ForceFaceFlag = 0x10000;

    private const int NoLockFlag = 0x200000;

    private const int HiddenFlag = 0x1000000;

    public PartyMemberTurn(CreatureTable table, ObjectWorld world, PartyMotion party, CreatureDecisions decisions, CreatureTurn turn, GameRandom random, IMemberTurnSeams seams)
    {
        _table = table;
        _world = world;
        _party = party;
        _decisions = decisions;
        _turn = turn;
        _random = random;
        _seams = seams;
    }

    /// <summary>
    ///   All of RunPartyAI's body for one member and this frame's millisecond step: the first
    ///   move and the host bookkeeping, and the walk afterwards.
    /// </summary>
    public void Run(int member, int ticks, in MemberFrame frame)
    {
        Creature record = _table[member];
        WorldObject obj = _world.CreatureObjects[member];
        TurnFrame facts = frame.Turn;
        int ms = facts.Walk.FrameMs;
        int elapsed = facts.GameMs;
        _decisions.ValidateTarget(member);
        // ~MovedBit is the int -3, so it is narrowed unchecked to the byte 0xFD before masking.
        record.Flags2 &= (MoveFlags2)unchecked((byte)~MovedBit);
        if (frame.OwnedHere)
        {
            _seams.ReQuiver(member);
        }

        if (facts.Authority)
        {
            _seams.CharacterUpkeep(member);
        }

        RunOutLight(member, elapsed, facts.PhaseMultiplier);
        // The spirit eye counts down like the light, but with nothing reset when it ends.
        _party.SpiritEye[member] = RunOut(_party.SpiritEye[member], elapsed, facts.PhaseMultiplier);
        _turn.RunOutEnchants(member, record, elapsed, in facts);
        if (record.FadeDirection != 0)
        {
            _turn.Fade(member, record, obj, ms);
        }

        // With zero ticks the animation is not advanced, but the blink still runs below.
        if (ticks > 0)
        {
            _seams.Animate(member, ticks);
        }

        Blink(member, record, ticks);

        // An ignored member vanishes; if it is also obscured the turn ends here, otherwise it is
        // marked hidden and goes on.
        if ((record.AiFlags & IgnoreFlag) != 0)
        {
            _turn.Vanish(member, record, obj, in facts);
            if ((record.AiFlags & ObscuredFlag) != 0)
            {
                return;
            }

            record.AiFlags |= HiddenFlag;
        }

        TellLatch(member, record, in frame);

        // PathCost is lowered only while positive and can land below zero.
        if (record.PathCost > 0)
        {
            record.PathCost -= ms;
        }

        if (record.DeathState is 0 or 2)
        {
            // The phase clock counts down only for death states 0 and 2, floored at zero.
            record.PhaseClock = (uint)elapsed >= record.PhaseClock ? 0u : record.PhaseClock - (uint)elapsed;
        }

        _decisions.WearOffAfflictions(member, elapsed, facts.PhaseMultiplier);
        // Disabled may end just above, so a member released this frame already has its sleep and
        // paralysis cleared in the same frame.
        EndDisabled(record);
        if (record.Action != DisabledAction)
        {
            _decisions.SetAffliction(member, (int)Affliction.Asleep, 0);
            _decisions.SetAffliction(member, (int)Affliction.Paralyzed, 0);
        }

        // Idle, roaming and disabled members never keep an action timer.
        switch (record.Action)
        {
            case IdleAction:
            case RoamAction:
            case DisabledAction:
                record.ActionTimer = 0;
                break;
        }

        bool marching = false;
        // Marching is asked only in single play; in multiplayer it stays false.
        if (!facts.MultiPlayer)
        {
            marching = _seams.March(member);
        }

        _seams.ExecuteOrders(member);
        // Head sense runs on every machine, before the host-only part below.
        bool headChanged = SenseHead(member, member);

        // Everything past this point runs only on the authority.
        if (!facts.Authority)
        {
            return;
        }

        // An always-breathing member is refilled with air and skips both poison and crush.
        if ((record.AiFlags & AlwaysBreathingFlag) != 0)
        {
            record.Air = record.AirMax;
        }
        else
        {
            if (record.DeathState == 0 && record.Afflictions[Affliction.PoisonStrength] != 0)
            {
                Poison(member, record, elapsed, facts.PhaseMultiplier);
            }

            if (facts.Walk.CrushTick && (record.AiFlags & CrushableFlag) != 0)
            {
                Crush(member, record);
            }
        }

        _turn.Breathe(member, record, elapsed, in facts);
        int player = _seams.PlayerIndex(member);
        // With no player the special order is -1, which never equals a member.
        int specialOrder = player < 0 ? -1 : frame.PlayerAop[player];
        record.AiFlags &= ~ForceFaceFlag;
        // The deed pass runs before the target check, so a target dropped by a deed is not looked
        // up again; marching is passed in to hold off a valid deed.
        RunQueuedDeed(member, record, marching);
        ReadyWait(member, record, ms, facts.Walk.Ramping);
        DropGoneTarget(record);
        // A marching member ends its turn before walking, NPC notice and hold triggers.
        if (marching)
        {
            return;
        }

        // && binds before ||: either this member is its player's current entry with order type 0,
        // or it rides a mount in death state 2. Then it does not walk and only drags a latched
        // prop when alive.
        if (member == specialOrder && _party.OrderType[specialOrder] == 0
            || record.Riding != -1 && _table[record.Riding].DeathState == 2)
        {
            if (record.DeathState != 0)
            {
                return;
            }

            if (_party.LatchedProp[member] != 0)
            {
                _seams.DragProp(member, _party.LatchedProp[member]);
            }
        }
        else if (!WalkAndMove(member, record, in facts, headChanged))
        {
            // A member that died during the walk skips NPC notice and hold triggers.
            return;
        }

        _seams.NpcsNotice(member);
        _seams.HoldTrigger(member);
    }

    /// <summary>
    ///   Head and paper-doll sense for a member or a mount it carries, with the paper doll
    ///   redrawn on a change.
    /// </summary>
    private bool SenseHead(int member, int walker)
    {
        bool changed = _seams.SensePhysics(walker);
        if (changed)
        {
            _party.PanelDirty[member] = true;
        }

        return changed;
    }

    /// <summary>
    ///   The walk and the end-of-turn passes of RunPartyAI: walk the walker the member is
    ///   standing on, spend the ramp's move budget, stop a path the wall refused, carry a riding
    ///   member with its mount, run the networked push and the pushed objects, and drag a latched
    ///   prop.
    /// </summary>
    /// <returns>False when the member just died, so nothing else touches it.</returns>
    private bool WalkAndMove(int member, Creature c, in TurnFrame facts, bool headChanged)
    {
        _seams.FollowOrders(member);
        int walker = member;
        Creature moving = c;
        // A rider makes its mount the walker: the mount's moved bit is cleared and it takes the
        // rider's walk distance.
        if (c.Riding != -1)
        {
            walker = c.Riding;
            moving = _table[walker];
            moving.Flags2 &= (MoveFlags2)unchecked((byte)~MovedBit);
            moving.WalkDistance = c.WalkDistance;
            if (c.WalkDistance > 0)
            {
                // The goal height is shifted by the gap in model lifts: goal Y 10, mount lift 2,
                // rider lift 1.5 gives 10.5.
                float carried = _world.CreatureObjects[member].ModelLift;
                moving.WalkGoal = new Vec3(
                    c.WalkGoal.X, (float)((double)c.WalkGoal.Y + _world.CreatureObjects[walker].ModelLift - carried), X87.LoadStore(c.WalkGoal.Z));
            }
            else
            {
                // With no walk left, the mount's goal is its own collision base and path states 0
                // and 2 are reset.
                moving.WalkGoal = new Vec3(
                    X87.LoadStore(_world.CreatureObjects[walker].CollisionBase.X),
                    X87.LoadStore(_world.CreatureObjects[walker].CollisionBase.Y),
                    X87.LoadStore(_world.CreatureObjects[walker].CollisionBase.Z));
                moving.PathState[0] = 0;
                moving.PathState[2] = 0;
            }

            // The mount is sensed as well, and its result replaces the member's for the walk.
            headChanged = SenseHead(member, walker);
        }

        // Without a move the step starts and ends at the walker's position, so the budget spends
        // nothing.
        Vec3 stepped = moving.Position;
        int collided = 0;
        WalkMove? walked = _seams.WalkOrdered(member, walker, headChanged);
        if (walked is { } move)
        {
            stepped = move.OldPosition;
            collided = _seams.MoveOrdered(move);
        }

        if (facts.MultiPlayer && facts.Controller)
        {
            _seams.NetPush();
        }

        _seams.PushedObjects();
        // The death check is on the member, not the mount, and comes after the pushes have run.
        if (c.DeathState != 0)
        {
            return false;
        }

        if (facts.Walk.Ramping)
        {
            // The member's own budget pays for the walker's step, which is the mount's step when
            // riding.
            SpendBudget(c, stepped, moving.Position);
        }

        // A move that slid along a wall drops the walker's path cost to zero.
        if ((collided & WallSlidBit) != 0)
        {
            moving.PathCost = 0;
        }

        if (walker != member)
        {
            _seams.MountFollows(walker, moving.Mount);
        }
        else if (moving.Mount != -1)
        {
            _seams.MountFollows(member, moving.Mount);
        }

        if (_party.LatchedProp[member] != 0)
        {
            _seams.DragProp(member, _party.LatchedProp[member]);
        }

        // Run reaches this only after its authority check, so this is true there.
        return facts.Authority;
    }

    /// <summary>
    ///   X87SetMoveBudget's spend for the member's own step when its ramp is on: the horizontal
    ///   distance removed from the allowance, zeroed when it runs out.
    /// </summary>
    private static void SpendBudget(Creature c, Vec3 before, Vec3 now)
    {
        Vec3 flat = before;
        // Taking now's height leaves only horizontal distance: (0, 5, 0) to (3, 9, 4) costs 5.
        flat.Y = now.Y;
        float distance = PartyOrders.Distance(flat, now);
        c.MoveBudget = (float)((double)c.MoveBudget - distance);
        // A budget that went negative is clamped back to zero.
        if (X87.Above(0d, c.MoveBudget))
        {
            c.MoveBudget = 0f;
        }
    }

    /// <summary>
    ///   The member's spell light countdown, with the spell's brightness dropped when it runs
    ///   out.
    /// </summary>
    private void RunOutLight(int member, int gameMs, float phaseMultiplier)
    {
        if (_party.SpellLight[member] == 0)
        {
            return;
        }

        _party.SpellLight[member] = RunOut(_party.SpellLight[member], gameMs, phaseMultiplier);
        if (_party.SpellLight[member] == 0)
        {
            _party.SpellBrite[member] = 0;
        }
    }

    /// <summary>
    ///   The phase-scaled millisecond countdown with a floor of zero.
    /// </summary>
    private static int RunOut(int left, int gameMs, float phaseMultiplier)
    {
        if (left == 0)
        {
            return 0;
        }

        // Elapsed time is divided by the rate: multiplier 20000 gives rate 2, so 500 left becomes
        // span 1000, and 100 ms leaves 900 / 2 = 450.
        float rate = phaseMultiplier * Tenth1000;
        int span = X87.Chop(left * (double)rate);
        // A step that reaches the span ends the countdown at exactly zero.
        if (gameMs >= span)
        {
            return 0;
        }

        return X87.Chop((span - gameMs) / (double)rate);
    }

    /// <summary>
    ///   The eyes for this frame: a creature that is not alive shows frame six, otherwise the
    ///   blink's frame goes to the seam when there is one.
    /// </summary>
    private void Blink(int member, Creature c, int ticks)
    {
        // Any death state other than 0 shows eye frame 6; with no frame from the blink the eyes
        // are left as they were.
        if (c.DeathState != 0)
        {
            _turn.ShowEyes(member, c, 6);
            return;
        }

        int? eye = _turn.BlinkDraw(c, ticks);
        if (eye is { } frame)
        {
            _turn.ShowEyes(member, c, frame);
        }
    }

    /// <summary>
    ///   The latched-prop release: while a prop is latched, the member lets go when its ready
    ///   mode is no longer the latch's, it is not alive, or a latched creature's slot is empty or
    ///   its death state below one.
    /// </summary>
    private void TellLatch(int member, Creature c, in MemberFrame frame)
    {
        int latch = _party.LatchedProp[member];
        if (latch == 0)
        {
            return;
        }

        bool release = frame.ReadyMode[member] != LatchReadyMode
            || c.DeathState != 0;
        // A latched creature is looked up by the low 16 bits of the latch id, and only when no
        // earlier reason already released it.
        if (!release && ObjectRef.Of(latch).IsCreature)
        {
            Creature holder = _table[latch & LatchSlotMask];
            release = holder.InUse == 0 || holder.DeathState < 1;
        }

        if (release)
        {
            _seams.LatchTold(member);
        }
    }

    /// <summary>
    ///   Disabled ends when its millisecond timer runs out: back to the resting action when it
    ///   was set resting, otherwise to idle, with the move budget refilled.
    /// </summary>
    private static void EndDisabled(Creature c)
    {
        // Disabled ends only once the phase clock is 0.
        if (c.Action != DisabledAction || c.PhaseClock >= 1u)
        {
            return;
        }

        // A resting member gets -1, which lands in the unsigned Action as 65535.
        int finish = (c.AiFlags & RestingFlag) != 0 ? -1 : IdleAction;
        c.ActionArg = (short)finish;
        c.Action = (ushort)finish;
        c.PhaseClock = 0u;
        // The budget is refilled to 32 times the walking speed: speed 3 gives 96.
        c.MoveBudget = (float)(c.WalkSpeed * BudgetPerSpeed * BudgetDouble);
    }

    /// <summary>
    ///   The poison tick: the countdown scales with the phase multiplier; while it runs the timer
    ///   is set to what is left, and when it ends it is reset to the period and the poison
    ///   strength costs hit points, the member's copy with them, paper doll flagged — unless the
    ///   hit points would not survive it, when a lethal hit follows.
    /// </summary>
    private void Poison(int member, Creature c, int gameMs, float phaseMultiplier)
    {
        float rate = phaseMultiplier * Tenth1000;
        // The poison clock is read unsigned and scaled like the other countdowns.
        int span = X87.Chop((uint)c.Afflictions[Affliction.PoisonClock] * (double)rate);
        if (span > gameMs)
        {
            _decisions.SetAffliction(member, (int)Affliction.PoisonClock, X87.Chop((span - gameMs) / (double)rate));
            return;
        }

        _decisions.SetAffliction(member, (int)Affliction.PoisonClock, c.Afflictions[Affliction.PoisonPeriod]);
        // Compared unsigned, so hit points equal to the strength, or negative ones, take the
        // lethal path.
        if ((uint)c.HitPoints > (uint)c.Afflictions[Affliction.PoisonStrength])
        {
            c.HitPoints = (short)(c.HitPoints - (short)c.Afflictions[Affliction.PoisonStrength]);
            c.MemberHitPoints = c.HitPoints;
            _party.PanelDirty[member] = true;
            _seams.NetState(member);
            return;
        }

        // Hit points are set to 1 before the lethal hit is applied.
        c.HitPoints = 1;
        _seams.Hurt(member, LethalDamage, -1);
    }

    /// <summary>
    ///   The crush damage tick: the flag clears first, then a random damage with one of the crunch
    ///   sounds goes into the member's own pipeline.
    /// </summary>
    private void Crush(int member, Creature c)
    {
        // The flag clears first, so one crush tick hurts only once until it is set again.
        c.AiFlags &= ~CrushableFlag;
        // Damage is two plus the random draw.
        int damage = 1 + _random.Next(5) + 1;
        int sound;
        ReadOnlySpan<int> crunch = TurnDamage.CrushSounds;
        sound = crunch[_random.Next(TurnDamage.CrushSounds.Length)];
        _seams.Hurt(member, damage, sound);
    }

    /// <summary>
    ///   The queued-deed pass: the lock is set from the deed's target unless that is the member
    ///   itself, a member of the same group or the creature refuses locks; an idle or roaming
    ///   member then runs the deed — spell, item use, fight, steal, bite, hide or special — unless
    ///   it is marching with a valid deed. A deed without a target or an invalid one is dropped
    ///   first; a deed without the keep bit is consumed and its target discarded.
    /// </summary>
    private void RunQueuedDeed(int member, Creature c, bool follows)
    {
        QueuedDeed deed = _party.ActionQueue[member];
        if (deed.Action == NoDeed)
        {
            return;
        }

        // A deed aimed at the member itself never locks.
        if (deed.Target == member)
        {
            c.LockedTarget = -1;
        }
        else
        {
            c.LockedTarget = deed.Target;
            // Another member of the same group is not locked; any target outside the member slots
            // keeps the lock.
            if (deed.Target >= 0 && deed.Target < MemberCount
                && _table[deed.Target].Group == c.Group)
            {
                c.LockedTarget = -1;
            }
        }

        // NoLock overrides all of the above.
        if ((c.AiFlags & NoLockFlag) != 0)
        {
            c.LockedTarget = -1;
        }

        // The lock is set even when the member is busy, but the deed runs only from idle or
        // roaming.
        if (c.Action is not (IdleAction or RoamAction))
        {
            return;
        }

        // A dropped deed is never held back by marching: its Action becomes NoDeed, so it reaches
        // the default branch, which clears target, lock and order.
        bool aborted = follows;
        if (deed.Target == -1)
        {
            _party.ActionLock[member] = 0;
            _party.ActionQueue[member] = deed with { Action = NoDeed };
            aborted = false;
        }
        else if (_seams.ActionInvalid(member))
        {
            _party.ActionLock[member] = 0;
            _party.ActionQueue[member] = deed with { Action = NoDeed };
            aborted = false;
        }

        if (aborted)
        {
            return;
        }

        // The queue is read again because it may just have been replaced.
        deed = _party.ActionQueue[member];
        _party.PanelDirty[member] = true;
        switch (deed.Action)
        {
            case DeedFight:
                _seams.Fight(member, deed.Target);
                _seams.DeedTold(member, DeedAck.Fight);
                break;
            case DeedSpell:
                c.CurrentSpell = deed.Argument;
                _seams.CastSpell(member, deed.Target);
                _seams.DeedTold(member, DeedAck.Spell);
                break;
            case DeedUse:
                c.CurrentItem = deed.Argument;
                _seams.Use(member, deed.Target);
                _seams.DeedTold(member, DeedAck.Use);
                break;
            case DeedSteal:
                _seams.Steal(member, deed.Target);
                _seams.DeedTold(member, DeedAck.Steal);
                break;
            case DeedBite:
                _seams.Bite(member, deed.Target);
                _seams.DeedTold(member, DeedAck.Fight);
                break;
            case DeedHide:
                _seams.Hide(member);
                _seams.DeedTold(member, DeedAck.Fight);
                break;
            case DeedSpecial:
                _seams.SpecialDeed(member, deed.Target, deed.Argument);
                _seams.DeedTold(member, DeedAck.Fight);
                break;
            // NoDeed and any unknown kind end here with the fight acknowledgement.
            default:
                _seams.DeedTold(member, DeedAck.Fight);
                _party.ActionQueue[member] = deed with
                {
                    Action = NoDeed,
                    Target = -1,
                };
                c.Target = -1;
                c.TargetFlag = 0;
                _party.ActionLock[member] = 0;
                _party.ClearOrder(member);
                _seams.OrdersCleared(member);
                break;
        }

        _party.ClearOrder(member);
        _seams.OrdersCleared(member);
        // The keep bit is read from the queue as it stands after the deed ran.
        deed = _party.ActionQueue[member];
        // A kept deed stays queued with its target for the next turn.
        if ((deed.Flags & DeedKept) != 0)
        {
            return;
        }

        _party.ActionQueue[member] = deed with
        {
            Action = NoDeed,
            Target = -1,
        };
        c.Target = -1;
        _party.ActionLock[member] = 0;
        c.TargetFlag = 0;
    }

    /// <summary>
    ///   The ready bob's repeat clock: while the member plays its ready animation and the ramp is
    ///   off, the clock counts down by the frame's milliseconds; when it runs out it is rearmed
    ///   and the ready idle is started through its seam. Otherwise the clock stays full.
    /// </summary>
    private void ReadyWait(int member, Creature c, int ms, bool ramping)
    {
        // Any other animation, or an active ramp, keeps the clock full at 3000.
        if (c.AnimSeq != ReadyIdleAnimation || ramping)
        {
            _party.ReadyWait[member] = ReadyWaitMs;
            return;
        }

        // Compared unsigned. At 16 ms frames, 3000 runs out after 188 frames.
        if ((uint)_party.ReadyWait[member] > (uint)ms)
        {
            _party.ReadyWait[member] -= ms;
        }
        else
        {
            _party.ReadyWait[member] = ReadyWaitMs;
            _seams.ReadyIdle(member);
        }
    }

    /// <summary>
    ///   A target that left the table, is dead or is obscured is dropped.
    /// </summary>
    private void DropGoneTarget(Creature c)
    {
        if (c.Target == -1)
        {
            return;
        }

        // Target is used directly as a table index; death state 3 or higher counts as gone.
        Creature target = _table[c.Target];
        if (target.InUse == 0 || target.DeathState >= 3 || (target.AiFlags & ObscuredFlag) != 0)
        {
            c.Target = -1;
            c.TargetFlag = 0;
        }
    }
}
