using System;
using QUAVIRA.Core.Composition;

namespace QUAVIRA.Core.Screens;

/// <summary>
/// The Look-in-a-chest dialog (DialogChoice.c and TrapHandling.c): a timed minigame racing the
/// box's timer against a lock of nine punch holes. Disarming pops the holes one at a time from a
/// bit mask, blinking target first; finding a real trap ends it, clearing the lock wins it.
/// Bashing rolls once and pops the rest; a clear lock opens the box. Both end by requeueing the
/// sequence with a result, as SetOff/EndDisarmingSeq did.
/// </summary>
public sealed class TrapRequest
{
    private WorldInterface ui;

    private Composition.PartyControls controls;

    private bool[] panelDirty;

    private GameRandom random;

    private ITrapScreenSeams seams;

    /// <summary>Push button 0, WWWdraw.h's <c>PUSH_UL_BTN</c>: the disarm attempt.</summary>
    public const int DisarmButton = 0;

    /// <summary>Push button 1, WWWdraw.h's <c>PUSH_LL_BTN</c>: the bash attempt.</summary>
    public const int BashButton = 1;

    /// <summary>Push button 2, WWWdraw.h's <c>PUSH_STOP_BTN</c>.</summary>
    public const int StopButton = 2;

    /// <summary>The number of push buttons DialogChoice.c polls.</summary>
    public const int Buttons = 3;

    /// <summary>The number of devices on the shell: a maze of nine punch holes.</summary>
    public const int Devices = 9;

    /// <summary>DialogChoice.c's <c>IdState_inactive</c>.</summary>
    public const int Normal = 0;

    /// <summary>IdState_unkown: the device blinks like the target.</summary>
    public const int Twitch = 1;

    /// <summary>IdState_happy: popped, no trap or undone.</summary>
    public const int Cleared = 2;

    /// <summary>IdState_spycage: the trap that ends a disarm.</summary>
    public const int Decoy = 3;

    private const int PressMs = 500;

    private const int AttemptMs = 10000;

    private const int BlinkMs = 100;

    private const int BashStepMs = 1200;

    /// <summary>The base milliseconds between disarm attempts (DialogChoice.c's TrapFrame).</summary>
    private const int StepBaseMs = 1200;

    private const int StepPerChance = 10;

    private const int Idle = 0;

    private const int Disarming = 1;

    private const int Bashing = 2;

    private const int NoMode = -1;

    private const int SpellBall = 1;

    private const int TrapWindow = 2;

    private const int MainWindow = 0;

    /// <summary>DialogChoice.c's bash sound, LR_Bump.</summary>
    private const int BashSound = 686;

    /// <summary>IR_iskey alone: no chest action.</summary>
    private const int Lock = 0;

    /// <summary>EndSeqTime, the requeued turn after the Look.</summary>
    private const int EndSequence = 173;

    private const int SetOff = 1;

    /// <summary>flags: the bash didn't open it, but none of it got away.</summary>
    private const int Bashed = 2;

    /// <summary>flags: the bash opened it (NTrapResult.c's BASHED_OPEN).</summary>
    private const int BashedOpen = 6;

    /// <summary>The mage class.</summary>
    private const int Mage = 8;

    private const int Fighter = 0;

    private readonly int[] states;

    private readonly int[] frames;

    private readonly int[] press;

    private int member;

    private int phase;

    private int done;

    private int flags;

    private int mask;

    private int current;

    private int chance;

    private int stepMs;

    private int stepLeft;

    private int timeLeft;

    private int blinkClock;

    private int option;

    private int jump;

    private int select;

    private bool ok;

    private int percent;

    public TrapRequest(WorldInterface ui, Composition.PartyControls controls, bool[] panelDirty,
        GameRandom random, ITrapScreenSeams seams)
    {
        this.ui = ui;
        this.controls = controls;
        this.panelDirty = panelDirty;
        this.random = random;
        this.seams = seams;
        // Ten slots for nine devices: a bash leaves current at Devices (9), and Play then marks
        // states[current]. Device(), the mask and the searches only use 0..8.
        states = new int[10];
        frames = new int[Devices];
        press = new int[Buttons];
        HotMode = NoMode;
    }

    /// <summary>The lock masks by trap kind (ConditionalEffects.c's table); kind 0 and the last
    /// entry have none, so a random lock is laid for kind 0.</summary>
    private static ReadOnlySpan<int> KindMasks => new[]
    {
        0, 85, 266, 204, 314, 177, 373, 99, 220, 362, 414, 180, 282, 273, 12, 0,
    };

    /// <summary>traps.c's bash sounds, one picked at random per bash.</summary>
    private static ReadOnlySpan<int> BashSounds => new[] { 1, 16, 17, 21, 2, 19, 563, 564 };

    /// <summary>The dialog is up.</summary>
    public bool Open { get; private set; }

    /// <summary>DialogChoice.c's FirstTurn: set on entering, cleared by the first turn.</summary>
    public bool FirstTurn { get; private set; }

    /// <summary>ThisRoomsTrap.TrapCrit: the sprung CDT_* kind, 0 when none.</summary>
    public int Kind { get; private set; }

    /// <summary>IR_iskey's level, the disarm difficulty.</summary>
    public int Level { get; private set; }

    /// <summary>TraceLockTimes: the remaining time in percent, 0 while bashing.</summary>
    public int Percent
    {
        get { return phase == Bashing ? 0 : percent; }
    }

    /// <summary>DialogChoice.c's ChangeToMode: the mode picked while the dialog is up, taken once
    /// the box is gone.</summary>
    public int HotMode { get; private set; }

    /// <summary>DialogChoice.c's PressButtonTime &lt; 500.</summary>
    public bool Pressed(int button) => press[button] > 0;

    /// <summary>DialogChoice.c's IdState_show: a blinking device alternates 1 and 0; a popped one
    /// shows 2 or 3.</summary>
    public int Device(int device) => states[device] switch
    {
        Twitch => frames[device] == 0 ? 1 : 0,
        Cleared => 2,
        Decoy => 3,
        _ => 0,
    };

    /// <summary>The Look's seq(173, DialogPunchIn, p+1_elmnts, …) for member <paramref name="member"/>.</summary>
    public void Enter(int member)
    {
        Open = true;
        FirstTurn = true;
        this.member = member;
        ui.DialogSize = 2;
        Array.Clear(press);
        phase = Idle;
        select = 0;
        flags = 0;
        ok = false;
        done = 0;
        int kind = controls.InspectTrap[member];
        int level = controls.InspectLevel[member];
        Kind = kind;
        Level = level;
        timeLeft = AttemptMs;
        controls.DisarmLock[member] = 1;
        option = NoMode;
        // The percent starts full at 100. BlinkMs doubles as the 100 of both the percent and the
        // chance scales.
        percent = BlinkMs;
        blinkClock = BlinkMs;
        jump = NoMode;
        HotMode = NoMode;
        mask = InitDevices(Kind, Level);
        // InitDevices has just cleared every state, so the first pick is always taken.
        do
        {
            current = random.Next(Devices);
        }
        while (states[current] != Normal);
    }

    /// <summary>DialogChoice.c's InitDevices.</summary>
    private int InitDevices(int kind, int level)
    {
        int shells;
        // A kind outside the table gets an empty mask. Only kind 0 is given a random lock.
        if (kind < 0 || kind >= KindMasks.Length) shells = 0; else shells = KindMasks[kind];
        int placed = shells;
        if (kind == 0)
        {
            placed = 0;
            // Holes wanted = level/2 + 2, kept within 2..9. Level 6 gives 5. Level 20 gives 12,
            // kept to 9.
            int wanted = Within(level / 2 + 2, 2, Devices);
            // This ends, since at most nine distinct bits are wanted and nine exist.
            while (wanted > 0)
            {
                int at = random.Next(Devices);
                if ((placed & (1 << at)) == 0)
                {
                    placed |= 1 << at;
                    wanted--;
                }
            }
        }
        Array.Clear(frames);
        Array.Clear(states);
        return placed;
    }

    /// <summary>
    /// Example: (12, 2, 9) gives 9 and (1, 2, 9) gives 2.
    /// </summary>
    private static int Within(int value, int least, int most)
    {
        if (value >= least)
        {
            if (value <= most) return value; else return most;
        }
        return least;
    }

    /// <summary>DialogChoice.c's DrawDialog: the commands acted on the press, then the Play arc.
    /// While a drag is active the turn only moves it.</summary>
    public void Turn(ScreenPointer pointer, int elapsedMs)
    {
        FirstTurn = false;
        int p = member;
        // While a drag is active, only the drag moves. If it ends in this turn, only Play runs,
        // skipping blink, button timers and the pointer.
        if (ui.Drag.Active)
        {
            ui.Drag.Move(pointer);
            ui.Register();
            if (ui.Drag.Active) return;
            Play(elapsedMs);
            return;
        }
        jump = NoMode;
        if (controls.PanelClear != 0)
        {
            controls.PanelClear = 0;
            controls.PanelRefresh = 1;
        }
        Blink(elapsedMs);
        for (int b = 0; b < Buttons; b++)
        {
            press[b] = press[b] > elapsedMs ? press[b] - elapsedMs : 0;
        }
        Carry(p, ui.ReadPointer(pointer, elapsedMs), pointer);
        if (ui.Drag.Active) return;
        // The dialog ends once a mode is picked, the member can no longer act, or the lock flag
        // was cleared.
        if (HotMode != NoMode || !seams.CanAct(p) || controls.DisarmLock[p] == 0)
        {
            done = 1;
        }
        if (controls.PanelRefresh > 0) controls.PanelRefresh--;
        if (done != 0)
        {
            End(p);
        }
        else
        {
            Play(elapsedMs);
        }
    }

    /// <summary>The play buttons; they only act while the dialog is open.</summary>
    public void Press(int button)
    {
        if (Open) PressButton(member, button);
    }

    /// <summary>DialogChoice.c's SleepTrap: the target device alternates 0/1 every 100 ms.</summary>
    private void Blink(int elapsedMs)
    {
        for (int at = 0; at < Devices; at++)
        {
            if (states[at] == Twitch)
            {
                if (blinkClock > elapsedMs)
                {
                    blinkClock -= elapsedMs;
                }
                else
                {
                    frames[at] = (frames[at] + 1) % 2;
                    blinkClock = BlinkMs;
                }
            }
        }
    }

    /// <summary>DialogChoice.c's DrawDialog arc: after the ten seconds, the trap goes off;
    /// otherwise, after each step, an attempt on the held device at its chance/100.</summary>
    private void Play(int elapsedMs)
    {
        if (phase == Idle) return;
        // The percent is taken before this turn's time is spent, so it lags one turn. With 5000 ms
        // left, it reads 50.
        percent = timeLeft * BlinkMs / AttemptMs;
        timeLeft -= elapsedMs;
        percent = percent > BlinkMs ? BlinkMs : percent;
        if (percent <= 0)
        {
            flags = SetOff;
            done = 1;
            percent = 0;
            return;
        }
        // The current device is marked blinking every turn until its attempt lands.
        states[current] = Twitch;
        if (stepLeft > elapsedMs)
        {
            stepLeft -= elapsedMs;
            return;
        }
        int frame = stepMs;
        // Each attempt restarts the blink with the step.
        blinkClock = BlinkMs;
        stepLeft = frame;
        if (phase == Bashing)
        {
            // A bash ends after one step. It opens only when its roll cleared every hole (mask 0).
            flags = mask == 0 ? BashedOpen : Bashed;
            done = 1;
            percent = 0;
            return;
        }
        // A success chance of chance in 100 per step. A chance of 100 or more always succeeds.
        if (random.Next(BlinkMs) < chance)
        {
            Clear(current);
            if (states[current] == Decoy && mask > 0)
            {
                flags = SetOff;
                done = 1;
                percent = 0;
                return;
            }
            // Some hole is still Normal while the mask is nonzero, because Clear drops the bit and
            // sets the state together, so this search ends. It may land on a device outside the
            // mask.
            if (mask > 0)
            {
                do
                {
                    current = random.Next(Devices);
                }
                while (states[current] != Normal);
            }
            else
            {
                done = 1;
                ok = true;
            }
            return;
        }
        // Next(50) is at most 49, so no failed attempt sets the trap off while the percent is 49
        // or more, that is, in roughly the first half of the ten seconds.
        if (random.Next(BlinkMs / 2) > percent && BlinkMs - chance > random.Next(BlinkMs))
        {
            flags = SetOff;
            done = 1;
            percent = 0;
        }
    }

    private void Clear(int device)
    {
        // A device outside the mask becomes a Decoy. Either way its bit is gone afterwards.
        states[device] = (mask & (1 << device)) != 0 ? Cleared : Decoy;
        mask &= ~(1 << device);
    }

    /// <summary>DialogChoice.c's CarryPoint: a click over a button acts on it; a held press on
    /// the dialog's skull starts a drag.</summary>
    private void Carry(int p, WorldPick pick, ScreenPointer pointer)
    {
        bool clicked = pointer.Clicked;
        switch (pick.Command)
        {
            case WorldCommand.Mode:
                if (clicked && seams.CanAct(p))
                {
                    // The spell-ball mode needs sorcery. Other modes are taken as they are.
                    if (pick.Argument != SpellBall || ui.Party.HasSorcery(p))
                    {
                        ui.Sounds?.Play(23);
                        HotMode = pick.Argument;
                    }
                    else ui.Seams.Refuse();
                }
                break;
            case WorldCommand.Member:
                Member(p, ui.Party.Member(pick.Argument), pointer);
                break;
            case WorldCommand.StepMember:
                if (clicked)
                {
                    ui.Sounds?.Play(42);
                    ui.StepPress[pick.Argument] = 200;
                    int stepped = ui.Step(p, pick.Argument != 0);
                    // Stepping to a different member ends the dialog and steers there in End.
                    if (stepped != p)
                    {
                        jump = stepped;
                        done = 1;
                    }
                }
                break;
            case WorldCommand.TrapButton:
                if (clicked) PressButton(p, pick.Argument);
                break;
            case WorldCommand.Option when clicked:
                option = pick.Argument;
                done = 1;
                ui.PressOption(pick.Argument);
                break;
            case WorldCommand.Scroll when clicked:
                ui.Sounds?.Play(26);
                ui.ScrollPress[pick.Argument] = 200;
                break;
            case WorldCommand.Answer when clicked:
                ui.Seams.Answer(p, pick.Argument);
                controls.PanelRefresh = 2;
                break;
            case WorldCommand.DialogSkull when clicked && pointer.Held:
                ui.Drag.Begin(pointer.Y, true);
                break;
        }
    }

    /// <summary>DialogChoice.c's CarryPoint menu arm: clicking another selectable character ends
    /// the dialog and steers to it (a right click also opens its sheet); clicking the same one
    /// clears its actions.</summary>
    private void Member(int p, int member, ScreenPointer pointer)
    {
        int action = 0;
        // Clicking the member already in the dialog clears their actions and ends nothing. A left
        // click selects with 1 and a right click with 3.
        if (pointer.Clicked && member == p)
        {
            ui.Sounds?.Play(43);
            ui.Seams.ClearActions(p);
        }
        else if (pointer.Clicked)
        {
            action = ui.Selectable(member) ? 1 : 0;
        }
        else if (pointer.RightClicked)
        {
            action = ui.Selectable(member) ? 3 : 0;
        }
        if (action != 0)
        {
            select = action;
            jump = member;
            done = 1;
        }
    }

    /// <summary>DialogChoice.c's IR_iskey and CastSpellInTrap.</summary>
    private void PressButton(int p, int button)
    {
        // Disarm and bash act only from Idle. Stop acts at any time except while bashing or once
        // the dialog is ending.
        bool live = (button >= 0 && button <= 1 ? phase == Idle : phase != Bashing && done == 0);
        if (!live) return;
        ui.Sounds?.Play(23);
        press[button] = PressMs;
        switch (button)
        {
            case DisarmButton:
                chance = seams.DisarmChance(p, Level);
                // Example: chance 40 gives 1200 - 400 = 800 ms between attempts.
                stepMs = stepLeft = StepBaseMs - StepPerChance * chance;
                phase = Disarming;
                break;
            case BashButton:
                Bash(p);
                break;
            default:
                // -1 is nonzero, so the next turn ends the dialog. With no flags and no success,
                // nothing is sent.
                done = -1;
                break;
        }
    }

    /// <summary>DialogChoice.c's IR_doit branch plus AbleToBash and TrapHandling.c's
    /// RollForBreakingIn: chance = 3*str + str/2 + str (mage class 8) + str/2 (fighter class 0) +
    /// 3*(Items - level).</summary>
    private void Bash(int p)
    {
        seams.Sound(BashSound, p);
        seams.Sound(BashSounds[random.Next(BashSounds.Length)], p);
        var basher = seams.Basher(p);
        int bash = basher.Item1;
        int capability = basher.Item2;
        int difficulty = basher.Item3;
        // Example: bash 10 as a mage, difficulty 5 and level 3 gives 30 + 5 + 10 + 0 + 6 = 51.
        chance = 3 * bash + bash / 2
            + (capability == Mage ? bash : 0)
            + (capability == Fighter ? bash / 2 : 0)
            + 3 * (difficulty - Level);
        stepMs = stepLeft = BashStepMs;
        phase = Bashing;
        // All devices are still Normal here, since a bash only starts from Idle. Each one is
        // cleared on its own roll against chance.
        current = 0;
        while (current < Devices)
        {
            if (states[current] == Normal && random.Next(BlinkMs) < chance) Clear(current);
            current++;
        }
    }

    /// <summary>TrapHandling.c's NTrapResult (SetOff and the bash outcomes) and DialogChoice.c's
    /// restore: the picked mode is taken when it survives, else the kept mode comes back.</summary>
    private void End(int p)
    {
        Open = false;
        if (flags != 0)
        {
            seams.Send(p, controls.InspectTag[p], Kind, flags);
        }
        else if (ok)
        {
            seams.Send(p, controls.InspectTag[p], phase == Bashing ? 0 : Kind, 0);
        }
        ui.DialogSize = Normal;
        controls.DisarmLock[p] = 0;
        controls.PanelClear = 1;
        // TakeHotMode clears HotMode even when refused. The kept mode then comes back.
        if (HotMode == NoMode || !TakeHotMode())
        {
            controls.GiveBackKeptMode(p);
            panelDirty[p] = true;
        }
        seams.EndDisarming(p, EndSequence);
        HotMode = NoMode;
        if (option != NoMode) ui.Seams.Option(p, option);
        if (jump != NoMode)
        {
            ui.Seams.ClearActions(jump);
            // Steering happens only on a change of member.
            if (jump != ui.Steered) ui.SteerTo(jump);
            // Only a right click (select 3 carries bit 2) opens the sheet of the steered member.
            if ((select & TrapWindow) != 0) ui.Seams.Sheet(ui.Steered, TrapWindow);
        }
    }

    /// <summary>DialogChoice.c's ChangeToMode: the kept mode is taken only when the seams allow it.</summary>
    private bool TakeHotMode()
    {
        var mode = HotMode;
        HotMode = NoMode;
        if (!seams.CanTakeMode(ui.Steered)) return false;
        ui.Seams.Mode(ui.Steered, mode);
        return true;
    }
}
