using System.Globalization;
using QUAVIRA.HostApi;
using QUAVIRA.Runner.Walk;

namespace QUAVIRA.Runner.Crawl;

/// <summary>
/// A screen-script player that is also queryable (r318004): the frame loop, for code that needs the screen back. Every pointer
/// posture and keystroke the crawl makes goes through here, so the posture constants stay in one place and the script stays a
/// readable list of commands.
/// </summary>
public sealed class WorldPlayer
{
    /// <summary>
    /// Press lands here with the element's centre, by integer division: Left 10 and Right 21 give x
    /// 15.
    /// </summary>
    private const uint FrameMs = 45;
    private const int SettleMs = 300;
    private const int PressMs = 100;

    private uint _frame;
    private FrameOutput _last;

    public WorldPlayer(WalkGame game, List<string> script)
    {
        Game = game;
        Script = script;
    }

    public WalkGame Game { get; }

    /// <summary>
    /// The script being assembled. The crawl appends the shop trip's dialogue lines here, since that dialogue has to happen
    /// between two visits to the same host.
    /// </summary>
    public List<string> Script { get; }

    /// <summary>
    /// Which screen the game is showing now. The fight interrupts the floor for a battle, so the crawl has to notice rather
    /// than assume (r318008): a battle came about because a spawner fired, on a bearing the coarse sweep may never have
    /// chosen, and an encounter nobody saw is the same as none at all.
    /// </summary>
    public ScreenKind Screen => _last.Screen.Kind;

    /// <summary>
    /// The elements of the screen on display. The two-frame pacing reads the floor's top from the layout, because a script
    /// has to cover the right half of the screen to reach a floor control and so the crawl never sees the floor frame at
    /// all (r318004).
    /// </summary>
    public IReadOnlyList<Spot> Elements()
    {
        if (_last.Screen.Kind == ScreenKind.None)
            return [.. Game.Interface.Screen.Layout.Elements.Where(e => e.Command != 0).Select(e => new Spot(e.Command, e.Argument, e.Area.Left, e.Area.Top, e.Area.Right, e.Area.Bottom))];
        // The band the engine itself last drew, which for a battle is not the layout it loaded (play.cs:4318).
        return [.. _last.Screen.ElementSpan.ToArray().Where(e => e.Command != 0)
            .Select(e => new Spot(e.Command, e.Argument, e.Left, e.Top, e.Right, e.Bottom))];
    }

    /// <summary>The element the command resolves to (<c>-1</c> for any argument).</summary>
    public Spot? Find(int command, int argument) =>
        Elements().Where(e => e.Command == command && (argument == -1 || e.Argument == argument)).Select(e => (Spot?)e).FirstOrDefault();

    /// <summary>Clicks an element, by the engine's own c_element hot regions rather than ours.</summary>
    public void Press(Spot e, string note, int waitMs = SettleMs, bool right = false) =>
        Click((short)((e.Left + e.Right) / 2), (short)((e.Top + e.Bottom) / 2), note, waitMs, right);

    public void Click(short x, short y, string note, int waitMs = SettleMs, bool right = false)
    {
        // The script line and the frames below describe the same click, so the written script
        // replays what the game was just shown.
        Script.Add(string.Create(CultureInfo.InvariantCulture, $"click {x} {y}{(right ? " right" : "")}          # {note}"));
        // A real mouse travels: the arrival frame leaves the buttons up (play.cs:9892), so a hit-tested command that wants
        // the press on the same frame it learns the cursor is there loses a frame it can never get back.
        var posture = right ? PointerButtons.RightPressed : PointerButtons.LeftPressed;
        var heldBit = right ? PointerButtons.RightHeld : PointerButtons.LeftHeld;
        // 300 ms of buttons-up frames at the target is seven frames, since Hold rounds up to whole
        // 45 ms frames.
        Hold(x, y, PointerButtons.None, 300);
        // The single edge frame carries the press posture together with its held bit.
        Turn(x, y, posture | heldBit);
        // 55 ms rounds up to two held frames after the edge. There is no separate release frame:
        // the buttons-up frames of Wait release it.
        Hold(x, y, heldBit, 55);
        Wait(waitMs, x, y);
    }

    /// <summary>
    /// Holds a button where the cursor is and frames the world. The battle's inventory is the case this is for: its walk
    /// command is frame-paced and only answers a turn that held every earlier one, while a click adds exactly one turn (r468/r526).
    /// </summary>
    public void HoldAt(short x, short y, int heldMs, string note, int waitMs = SettleMs)
    {
        Script.Add(string.Create(CultureInfo.InvariantCulture, $"move {x} {y}          # {note}"));
        // Each script wait is paired with frames of the same length, so the script's timeline and
        // the game's stay aligned.
        Script.Add("wait 300");
        Hold(x, y, PointerButtons.None, 300);
        Script.Add("down left");
        Script.Add(string.Create(CultureInfo.InvariantCulture, $"wait {heldMs}"));
        // The edge frame counts as the first 45 ms of the hold, so the Hold after it takes 45 off.
        // 450 ms is one edge frame plus nine held frames. A heldMs of 45 or less gives the edge
        // frame alone.
        Turn(x, y, PointerButtons.LeftPressed | PointerButtons.LeftHeld);
        Hold(x, y, PointerButtons.LeftHeld, heldMs - 45);
        Script.Add("up left");
        Wait(waitMs, x, y);
    }

    /// <summary>A keystroke, on its own frame: the shop screen answers keys by ASCII rather than by command code (r318008).</summary>
    public void Key(string key, byte code, int waitMs = SettleMs)
    {
        Script.Add($"key {key}");
        // The key rides on this one frame only. The Hold after it passes no keys, so three empty
        // frames follow and the key is seen released.
        Turn(0, 0, PointerButtons.None, TypedKeys.Of(((char)code).ToString()));
        Hold(0, 0, PointerButtons.None, 100);
        Wait(waitMs, 0, 0);
    }

    /// <summary>
    /// A key on its own frame, with the command-key edges the floor is looking for: a fresh ButtonsDown/Hot bit and a
    /// HotKey. The walk passes both a poll loop and the per-element ButtonsUp scan before x17 is running (play.cs:10496,
    /// 10542), so without them a plain keydown dies at the dispatch that asked to be paced from (r318012).
    /// </summary>
    public void KeyCommand(string key, WalkButtons pressed, WalkHotKey hotKey = WalkHotKey.None, int waitMs = SettleMs)
    {
        Script.Add($"key {key}");
        // Built by hand rather than through Turn so the command-key bits and HotKey ride on this
        // frame, but it still takes the next frame number the game expects.
        _frame++;
        _last = Game.Frame(new FrameInput(_frame, 45, (ushort)pressed, 0, 0, -1) { HotKey = hotKey });
        Hold(0, 0, PointerButtons.None, 55);
        Wait(waitMs, 0, 0);
    }

    // -------- convenience posture wrappers (frame = 45 ms) -------------------------------

    public void Drag(short fromX, short fromY, short toX, short toY, int steps,
                     string note, int waitMs = SettleMs)
    {
        Script.Add(string.Create(CultureInfo.InvariantCulture, $"move {fromX} {fromY}          # {note}"));
        Script.Add("wait 300");
        Hold(fromX, fromY, PointerButtons.None, 300);
        Script.Add("down left");
        // This press edge frame counts against the first 270 ms step, which is why the loop's
        // first Hold takes 45 off.
        Turn(fromX, fromY, PointerButtons.LeftPressed | PointerButtons.LeftHeld);
        var (x0, y0) = (fromX, fromY);
        var (lastX, lastY) = (x0, y0);
        for (int i = 1; i <= steps; ++i)
        {
            Script.Add(string.Create(CultureInfo.InvariantCulture, $"wait {270}"));
            // Each step holds at the previous point before moving, so the frames at a new point
            // play in the next step.
            Hold(lastX, lastY, PointerButtons.LeftHeld, 270 - (i == 1 ? 45 : 0));
            // Integer interpolation ends exactly on the target: 100 to 200 in three steps gives
            // 133, 166, 200. With steps of zero or less the loop is skipped and the drag holds at
            // its start.
            var nx = (short)(fromX + (toX - fromX) * i / steps);
            var ny = (short)(fromY + (toY - fromY) * i / steps);
            (lastX, lastY) = (nx, ny);
            Script.Add(string.Create(CultureInfo.InvariantCulture, $"move {lastX} {lastY}"));
        }
        // The last point gets its own 270 ms before the release.
        Script.Add(string.Create(CultureInfo.InvariantCulture, $"wait {270}"));
        Hold(lastX, lastY, PointerButtons.LeftHeld, 270);
        Script.Add("up left");
        Wait(waitMs, lastX, lastY);
    }

    public void Wait(int ms, short x = 0, short y = 0)
    {
        Hold(x, y, PointerButtons.None, ms);
        Script.Add(string.Create(CultureInfo.InvariantCulture, $"wait {ms}"));
    }

    // -------- internals -----------------------------------------------------------------

    private void Hold(short x, short y, PointerButtons buttons, int ms)
    {
        // One WW frame per 45 ms so the game sees distinct frames. Each turn naturally sits through until the
        // total reaches `ms`; the last turn may overshoot by less than a frame, which doesn't matter.
        const uint frameMs = 45;
        // This plays ceil(ms / 45) frames: 100 ms plays three, and zero or less plays none.
        for (int t = 0; t < ms; t += (int)frameMs)
            Turn(x, y, buttons);
    }

    /// <summary>One frame: the next in sequence (asserted by the game), buttons and ASCII keys held until the next turn.</summary>
    private void Turn(short x, short y, PointerButtons buttons, TypedKeys typed = default)
    {
        // Incremented first, so the first frame the game sees is 1.
        _frame++;
        _last = Game.Frame(new FrameInput(_frame, 45, 0, x, y, 0) { Pointer = buttons, Typed = typed });
    }
}

/// <summary>One hit region's hot rectangle and command, for reading geometry off the screen rather than redrawing it by hand.</summary>
public readonly record struct Spot(int Command, int Argument, int Left, int Top, int Right, int Bottom);
