/*
 * Turns pointer buttons and motion into per-frame steering for the party view. Read runs each
 * frame: it resets the SteeringVectors, then either steers from mouse motion (through a dead zone,
 * a short history filter and a minimum threshold) or stops mouse walking. Mouse walking and clicks
 * on the on-screen arrows both set flags in one MouseKeys value; an arrow's flag stays on through
 * a countdown and until the left button is released. Look records the hold it wants in HoldAsked,
 * and a later AfterDraw turns that into the Frozen state.
 */
using System;

using QUAVIRA.Core.Interface;
using QUAVIRA.Core.Screens;

namespace QUAVIRA.Core.PartyMovement;

public readonly record struct MouseKeys(bool Forward, bool Back, bool StepLeft,
    bool StepRight, bool LookLeft, bool LookRight);

public readonly record struct MovementKeys(bool Forward, bool Back, bool MoveRight,
    bool MoveLeft, bool Up, bool Down, bool Jump, bool LookUp, bool LookDown,
    bool LookRight, bool LookLeft, bool Run)
{
    /// <summary>
    /// True when any of the four ground-movement keys is down; turning, vertical, jump and run keys
    /// do not count.
    /// </summary>
    public bool Walks => Forward || Back || MoveRight || MoveLeft;
}

public readonly record struct FrameClock(int Milliseconds, float Throttle, float Seconds);

/// <summary>
/// Filled by Read each frame; Turn and Step are zeroed first, so they only ever carry this frame's
/// mouse or arrow input.
/// </summary>
public sealed class SteeringVectors
{
    public Vec3 Turn;
    public Vec3 Step;
    public Vec3 MouseAdjust;
    public float ViewRoll;
}

public sealed class MouseLook
{
    /// <summary>
    /// Screen mode value for Read, also reused as the ButtonUse and LeftOnLook option value
    /// compared in Walk.
    /// </summary>
    public const int ScreenMode = 2;
    private const int History = 8;
    private const double TurnScale = 0.8;
    private const double StepScale = 8d;
    private const double SteadyScale = 0.7;
    private const double Least = 0.7;
    private const float Half = 0.5f;
    private const int ShortDialogBottom = 289;
    private const int Arrows = 6;
    private const int ArrowHold = 100;

    private MouseOptions _options;
    private WorldViewArea _view;
    /// <summary>
    /// Ring buffer of past (up-down, turn) results, indexed by _oldest modulo the chopped smoothing
    /// length.
    /// </summary>
    private readonly (float, float)[] _history;
    /// <summary>
    /// Per-arrow hold counters: 0 is idle, values above 1 count down in milliseconds, and 1 means
    /// the hold time is over but the key stays on until released.
    /// </summary>
    private readonly int[] _arrows;
    private int _oldest;
    private bool _walks;
    private MouseKeys _keys;
    private MovementKeys _held;

    public MouseLook(MouseOptions options, WorldViewArea view)
    {
        _options = options;
        _view = view;
        _history = new (float, float)[History];
        _arrows = new int[Arrows];
        UpDownAxis = _options.TurnsWithY;
        TallDialog = _view.ShortDialog;
    }

    public bool Frozen { get; private set; }

    public int UpDownAxis { get; private set; }

    public bool TallDialog { get; set; }

    public void SwitchUpDownAxis()
    {
        UpDownAxis = KeyCommandRules.UpDownAxis(UpDownAxis);
        ClearFilter();
    }

    public int HoldAsked { get; private set; }

    public int HoldMode { get; private set; }

    public float SteadyTurn { get; private set; }

    public MouseKeys Keys => _keys;

    public bool ArrowPressed(int arrow) => _arrows[arrow] != 0;

    public void LetGoForSlider()
    {
        Frozen = false;
        HoldMode = 0;
    }

    public void Read(int mode, ScreenPointer pointer, Func<(int Dx, int Dy)> motion,
        int frameMs, SteeringVectors v, Func<int, int, int> fieldAt,
        MovementKeys held, bool arrowsShown = false, int firstArrow = 0)
    {
        _held = held;
        v.Turn = default;
        v.Step = default;
        v.MouseAdjust = default;
        HoldAsked = 0;
        var leftPressed = (pointer.Buttons & ScreenButtons.LeftPressed) != 0;
        var leftHeld = (pointer.Buttons & ScreenButtons.LeftHeld) != 0;
        var rightPressed = (pointer.Buttons & ScreenButtons.RightPressed) != 0;
        var rightHeld = (pointer.Buttons & ScreenButtons.RightHeld) != 0;
        // A fresh click reads and discards the accumulated motion, so the pointer's travel before
        // the click does not turn the view.
        if (leftPressed || rightPressed) _ = motion();
        if (mode == ScreenMode)
        {
            StopWalking();
            Release();
        }
        else if (!Frozen && !InView(pointer.X, pointer.Y)) StopWalking();
        else if (rightHeld || (leftHeld && _options.ButtonUse == 0 || _options.Steady != 0))
        {
            Look(rightHeld, motion(), v);
            Walk(leftHeld, leftPressed, rightHeld);
        }
        else
        {
            StopWalking();
            Release();
        }
        // Set before Fields runs, so it keeps the mouse turn even when a field under the pointer
        // later zeroes Turn.
        v.MouseAdjust = v.Turn;
        CountDownArrows(frameMs);
        // Expired arrows stay pressed while the left button is held; once it is released, every
        // arrow counter at 1 is let go.
        if (!leftHeld || mode == ScreenMode) LetGoOfArrows();
        Fields(mode, pointer, leftPressed, v, fieldAt, arrowsShown, firstArrow);
    }

    private bool InView(int x, int y)
    {
        int width = _view.Half ? _view.Width * 2 : _view.Width;
        int height = _view.Half ? _view.Height * 2 : _view.Height;
        // With TallDialog the bottom edge is fixed at 289 instead of following the view height.
        int bottom = TallDialog ? ShortDialogBottom : height + _view.Y;
        return x >= _view.X && x < _view.X + width
            && y >= _view.Y && y < bottom;
    }

    private void Look(bool rightHeld, (int Dx, int Dy) moved, SteeringVectors v)
    {
        HoldAsked = rightHeld ? 2 : 1;
        (int x, int y) = moved;
        if (_options.InvertUpDown) y = -y;
        double turnMouse = TurnScale * _options.Sensitivity;
        double stepMouse = StepScale * _options.Sensitivity;
        if (_options.Steady != 0)
        {
            // Steady mode accumulates horizontal motion into SteadyTurn and then discards this
            // frame's motion for the vectors.
            SteadyTurn = (float)(x * SteadyScale * _options.Sensitivity + SteadyTurn);
            (x, y) = (0, 0);
        }
        if (UpDownAxis == 0) v.Turn.X = AwayFromZero((float)(Dead(y) * turnMouse));
        else v.Step.Z = AwayFromZero(Forward || _keys.Back || _held.Back
            ? v.Step.Z : (float)(-y * stepMouse));
        if (_options.TurnsWithX == 0) v.Turn.Y = AwayFromZero((float)(x * turnMouse));
        else v.Step.X = AwayFromZero(_keys.StepRight || _keys.StepLeft
            || _held.MoveRight || _held.MoveLeft ? v.Step.X
            : (float)(x * stepMouse));
        var length = X87.Chop(_options.Smoothing);
        var upDown = Smooth(UpDownAxis == 0 ? v.Turn.X : v.Step.Z, length, pair => pair.Item1);
        var turn = Smooth(_options.TurnsWithX == 0 ? v.Turn.Y : v.Step.X, length, p => p.Item2);
        // Results with a magnitude under 0.7 are dropped, for example 0.5 becomes 0.
        upDown = X87.Abs(upDown) >= Least ? upDown : 0;
        turn = X87.Abs(turn) >= Least ? turn : 0;
        if (UpDownAxis == 0) v.Turn.X = upDown; else v.Step.Z = upDown;
        if (_options.TurnsWithX == 0) v.Turn.Y = turn; else v.Step.X = turn;
        if (X87.BitsBelow(_options.Smoothing, 1)) return;
        // Stores the thresholded values, so later frames average against what was actually
        // applied.
        _history[_oldest] = (upDown, turn);
        _oldest = (_oldest + 1) % length;
    }

    private float Dead(int delta)
    {
        int deadZone = _options.DeadZone;
        // Moves the delta toward zero by the dead zone and clamps at zero: with a dead zone of 3,
        // a delta of 5 gives 2, -5 gives -2, and 2 gives 0.
        if (0 < delta)
            return delta - deadZone < 0 ? 0 : delta - deadZone;
        return delta < 0 ? delta + deadZone > 0 ? 0 : delta + deadZone : 0;
    }

    /// <summary>
    /// Negating around Floor gives a ceiling for positive values, so 1.2 becomes 2 while -1.2
    /// floors to -2.
    /// </summary>
    private static float AwayFromZero(float value) => 0f < value
        ? (float)-X87.Floor(-(double)value) : (float)X87.Floor(value);

    private float Smooth(float value, int smoothing, Func<(float, float), float> axis)
    {
        // With no new motion, the sum of the stored entries is divided by the raw Smoothing + 1.
        // For example, with Smoothing 3 and entries 4, 2 and 0, the result is 6 / 4 = 1.5, so
        // turning eases out.
        if (value == 0)
        {
            for (int i = 0; i < smoothing; i++) value =
                (float)(axis(_history[i]) + value);
            return (float)(value / (_options.Smoothing + 1d));
        }
        if (smoothing < 1) return value;
        var recent = _oldest - 1;
        if (recent < 0) recent += smoothing;
        // With new motion, the result averages it with the newest entry: a value of 6 and an entry
        // of 2 give 4.
        return (float)((value + axis(_history[recent % smoothing])) * 0.5);
    }

    private void Walk(bool leftHeld, bool leftClick, bool rightHeld)
    {
        if (_options.ButtonUse == 0)
        {
            if (rightHeld) SetWalk(true); else StopWalking();
            return;
        }
        if (_options.ButtonUse == ScreenMode)
        {
            // A click toggles walking against Forward, which also counts a held keyboard key.
            if (leftClick && _options.LeftOnLook == _options.ButtonUse)
                SetWalk(!Forward);
            return;
        }
        if (leftHeld && _options.LeftOnLook == ScreenMode) SetWalk(true);
        else StopWalking();
    }

    private bool Forward => _keys.Forward || _held.Forward;

    private void SetWalk(bool on)
    {
        _walks = on;
        _keys = _keys with { Forward = on };
    }

    private void StopWalking()
    {
        // Only clears Forward when the mouse turned it on, so a Forward set by an arrow click
        // survives.
        if (_walks) SetWalk(false);
    }

    private void Release()
    {
        if (!Frozen) return;
        Frozen = false;
        HoldAsked = 0;
        HoldMode = 0;
        ClearFilter();
    }

    public void ClearFilter()
    {
        // Stored entries belong to the current axis settings and hold state, so they are dropped
        // when either changes.
        Array.Clear(_history);
        _oldest = 0;
    }

    private void CountDownArrows(int frameMs)
    {
        for (int i = 0; i < Arrows; i++) if (_arrows[i] > 1)
        {
            _arrows[i] -= frameMs;
            // With 30 ms frames, a counter goes 100, 70, 40, 10, then stops at 1.
            if (_arrows[i] < 1) _arrows[i] = 1;
        }
    }

    private void LetGoOfArrows()
    {
        for (int i = 0; i < Arrows; i++) if (_arrows[i] == 1)
        {
            _arrows[i] = 0;
            _keys = Arrow(i, false);
        }
    }

    /// <summary>
    /// Maps arrow slots to keys; any index from 5 up counts as StepRight.
    /// </summary>
    private MouseKeys Arrow(int arrow, bool on) => arrow switch
    {
        0 => _keys with { LookLeft = on },
        1 => _keys with { Forward = on },
        2 => _keys with { LookRight = on },
        3 => _keys with { StepLeft = on },
        4 => _keys with { Back = on },
        _ => _keys with { StepRight = on },
    };

    private void Fields(int mode, ScreenPointer pointer, bool leftClick,
        SteeringVectors v, Func<int, int, int> fieldAt, bool arrowsShown,
        int firstArrow)
    {
        // fieldAt returns 0 for no field, so field is negative and the vectors are left as they
        // are.
        int field = fieldAt(pointer.X, pointer.Y) - 1;
        if (field < 0) return;
        if (arrowsShown && mode != ScreenMode && field >= firstArrow
            && field < firstArrow + Arrows)
        {
            Frozen = false;
            HoldAsked = 0;
            HoldMode = 0;
            if (!leftClick) return;
            int arrow = field - firstArrow;
            bool turns = arrow == 0 || arrow == 2;
            // The turning arrows (0 and 2) work in every mode, but the movement arrows only work
            // in mode 0.
            if (!turns && mode != 0) return;
            _arrows[arrow] = ArrowHold;
            _keys = Arrow(arrow, true);
            if (turns) v.Turn = default;
            else v.Step = default;
            return;
        }
        // Any other field under the pointer cancels mouse steering for this frame.
        v.Turn = default;
        v.Step = default;
    }

    public void AfterDraw(uint target)
    {
        // A hold can start only when target is 0. Once Frozen, a different requested hold replaces
        // the current one.
        if (target != 0 && !Frozen) return;
        if (HoldAsked != 0 && HoldAsked != HoldMode)
        {
            Frozen = true;
            HoldMode = HoldAsked;
        }
    }
}
