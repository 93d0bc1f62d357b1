/*
 * Runs the phase clock that paces creature timers, either real time at the options clock or turn
 * based at the single-play clock; every setter here makes the multiplier the clock squared.
 * TogglePhaseClock and UseOptionsClock change the rate and then call RescaleClocks with the old
 * multiplier, so each running Creature.PhaseClock is carried over to the new rate. StartTurnBased
 * changes the rate without that step. Run sets RampUpSubtract each frame: from the frame length
 * outside a ramp, and from the soonest running timer during one.
 */
using QUAVIRA.Core.Creatures;
using QUAVIRA.Core.PartyMovement;
using QUAVIRA.Core.Physics;

namespace QUAVIRA.Core.Frame;

/// <summary>The game phase clock: real time or the single-step turn based clock, and the rescaling of
/// the creatures' running timers whenever the rate changes.</summary>
public sealed class GameTime
{
    /// <summary>
    /// Equals SinglePlayClock squared, the same clock*clock rule UseOptionsClock applies to options
    /// clocks.
    /// </summary>
    public const float SinglePlayMultiplier = 1e+06f;
    public const int SinglePlayClock = 1000;
    public const int RealTimeClock = 100;
    /// <summary>
    /// Turns a multiplier into a per-timer phase rate: 10000 (clock 100) gives 1, and 1000000
    /// (clock 1000) gives 100.
    /// </summary>
    private const float PhaseScale = 0.0001f;
    /// <summary>
    /// With BudgetDouble the move budget is WalkSpeed * 16 * 2, so a walk speed of 3 gives 96.
    /// </summary>
    private const float BudgetScale = 16f;
    private const float BudgetDouble = 2f;
    private const int ReadyWaitMs = 3000;
    /// <summary>
    /// Start value for the soonest-timer search; any lower party or monster timer replaces it.
    /// </summary>
    private const uint Soonest = 4294967280u;
    /// <summary>
    /// Party members whose jump state equals this value are left out of the soonest-timer search.
    /// </summary>
    private const byte OutOfTheJump = 3;

    private readonly CreatureTable _creatures;
    private readonly PartyMotion _motion;
    private readonly CreatureDecisions _decisions;

    public GameTime(CreatureTable table, PartyMotion motion, CreatureDecisions decisions)
    {
        _creatures = table;
        _motion = motion;
        _decisions = decisions;
        // 10000 is RealTimeClock squared, so the defaults match what UseOptionsClock(100) would
        // set.
        PhaseMultiplier = 10000f;
        PhaseClock = RealTimeClock;
        OptionsClock = RealTimeClock;
    }

    public float PhaseMultiplier { get; set; }

    public int PhaseClock { get; set; }

    public bool TurnBased => PhaseClock == SinglePlayClock;

    public int OptionsClock { get; set; }

    /// <summary>Flips between the turn based clock and the options clock, then rescales the running
    /// timers to the new rate.</summary>
    public void TogglePhaseClock()
    {
        float oldMultiplier = PhaseMultiplier;
        if (PhaseClock != SinglePlayClock)
        {
            PhaseClock = SinglePlayClock;
            PhaseMultiplier = SinglePlayMultiplier;
        }
        else
        {
            PhaseClock = OptionsClock;
            // The cast comes first, so the square is taken in float.
            PhaseMultiplier = (float)OptionsClock * OptionsClock;
        }
        // Must come after the new multiplier is set, because RescaleClocks reads PhaseMultiplier
        // as the target rate.
        RescaleClocks(oldMultiplier);
    }

    /// <summary>Switches to the turn based clock without rescaling any timer.</summary>
    public void StartTurnBased()
    {
        PhaseClock = SinglePlayClock;
        PhaseMultiplier = SinglePlayMultiplier;
    }

    /// <summary>Carries every running creature timer from the old rate to the current one.</summary>
    public void RescaleClocks(float oldMultiplier)
    {
        float oldPhase = (float)(oldMultiplier * (double)PhaseScale);
        float newPhase = (float)((double)PhaseScale * PhaseMultiplier);
        // A zero old rate would make the division below infinite, so no timer is touched.
        if (oldPhase == 0)
            return;
        for (int index = 0; index < _creatures.Count; ++index)
        {
            Physics.Creature creature = _creatures[index];
            // Free slots and idle (zero) timers are skipped, so a zero timer stays zero at any
            // rate.
            if (creature.InUse == 0 || creature.PhaseClock == 0)
                continue;
            // Divides by the old rate, then multiplies by the new one, with each step passed
            // through ChopLowWord: going from real time to turn based, a timer of 50 becomes 50 /
            // 1 = 50, then 50 * 100 = 5000.
            creature.PhaseClock = (uint)X87.ChopLowWord((double)creature.PhaseClock / oldPhase);
            creature.PhaseClock = (uint)X87.ChopLowWord((double)creature.PhaseClock * newPhase);
        }
    }

    /// <summary>Takes a new options clock as the active clock and rescales the running timers.</summary>
    public void UseOptionsClock(int clock)
    {
        float oldMultiplier = PhaseMultiplier;
        OptionsClock = clock;
        PhaseClock = clock;
        PhaseMultiplier = (float)clock * clock;
        RescaleClocks(oldMultiplier);
    }

    public int RampUpSubtract { get; private set; }

    /// <summary>Outside a ramp the members wake and their walk budget and turn order are reset; during
    /// a ramp the soonest running timer decides how much time passes.</summary>
    public void Run(bool ramping, int frameMs, System.Collections.Generic.IReadOnlyList<int> party, System.Func<int, byte> jumpState,
        TurnOrder order, int steered)
    {
        if (!ramping)
        {
            // position indexes the party list and member indexes the creature table; SetAffliction
            // takes the position, while the table and ReadyWait take the member.
            for (int position = 0; position < party.Count; ++position)
            {
                int member = party[position];
                Physics.Creature creature = _creatures[member];
                if (creature.DeathState == 0 && creature.Afflictions[Affliction.Paralyzed] == 0 && creature.Afflictions[Affliction.Asleep] == 0)
                {
                    if (creature.Action == 12)
                    {
                        creature.ActionArg = 0;
                        creature.Action = 0;
                        _motion.ReadyWait[member] = ReadyWaitMs;
                    }
                    // Only members who are alive, not paralyzed and not asleep get their timer
                    // cleared; the others keep theirs.
                    creature.PhaseClock = 0;
                    _decisions.SetAffliction(position, (int)Affliction.Asleep, 0);
                    _decisions.SetAffliction(position, (int)Affliction.Paralyzed, 0);
                }
                // Outside the condition, so every member gets a fresh budget, including those
                // skipped above.
                creature.MoveBudget = (float)(creature.WalkSpeed * BudgetScale * BudgetDouble);
            }
            order.Init(steered, party);
            // The frame's time scaled by the phase rate: a 20 ms frame subtracts 20 at real time
            // (rate 1) and 2000 turn based (rate 100).
            RampUpSubtract = (int)(long)(PhaseMultiplier * (double)PhaseScale * frameMs);
            return;
        }

        uint soonest;
        // A pending auto-jump clock overrides the search and is used up here.
        if (_motion.AutoJumpClock > 0)
        {
            soonest = (uint)_motion.AutoJumpClock;
            _motion.AutoJumpClock = 0;
        }
        else
        {
            soonest = Soonest;
            foreach (int member in party)
            {
                Physics.Creature creature = _creatures[member];
                // Unlike monsters, a qualifying party member with a zero timer is not skipped, so
                // a ready member drives soonest to 0.
                if (creature.InUse != 0 && creature.DeathState == 0 && jumpState(member) != OutOfTheJump
                    && creature.MemberAfflictions[Affliction.Charmed] == 0 && creature.MemberAfflictions[Affliction.Insane] == 0
                    && soonest > creature.PhaseClock)
                    soonest = creature.PhaseClock;
            }
            // Slots from 6 on are searched as monsters; those with action 13 or no running timer
            // are skipped.
            for (int monster = 6; monster < _creatures.Count; ++monster)
            {
                Physics.Creature creature = _creatures[monster];
                if (creature.InUse == 0 || creature.DeathState != 0 || creature.Action == 13 || creature.PhaseClock == 0)
                    continue;
                if (soonest > creature.PhaseClock)
                    soonest = creature.PhaseClock;
            }
        }
        // A soonest of 0 means someone is ready: in turn based mode no time passes, and in real
        // time the frame's length passes instead.
        RampUpSubtract = soonest is not 0 ? (int)soonest : PhaseClock == SinglePlayClock ? 0 : frameMs;
    }
}
