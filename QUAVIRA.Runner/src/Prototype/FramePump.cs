using QUAVIRA.Content.Scenes;
using QUAVIRA.Game;
using QUAVIRA.HostApi;

namespace QUAVIRA.Runner.Prototype;

/// <summary>
/// The session's one device read: the world of the previous frame steps by that frame's
/// milliseconds and is drawn into the next frame — the clock advances on what the device reports,
/// and the atmosphere runs along beside it. A menu shell can freeze the clock.
/// </summary>
public sealed class FramePump
{
    readonly IFrameExchange _exchange;
    FrameInput _input;
    bool _frameOpen;
    /// <summary>
    /// The array is allocated pinned, so the address the frame's scene carries does not move. It
    /// holds eight objects every frame.
    /// </summary>
    readonly SceneObject[] _objects = GC.AllocateArray<SceneObject>(8, true);

    public FramePump(FrameInput first, IFrameExchange exchange)
    {
        _input = first;
        _exchange = exchange;
    }

    public required StandInWorld World { get; set; }

    // The frame's own readings — what the screens' gates test — for the pump that reads them.
    public uint FrameMs { get; private set; }
    public PrototypeScreen Screen { get; set; } = PrototypeScreen.Play;

    // What holds the clock: a menu shell's freeze.
    public bool ClockRuns { get; set; } = true;

    /// <summary>
    /// Ends the frame being built and takes the next one. A close window leaves only through
    /// the quit path here — where a screen's pump would otherwise see it.
    /// </summary>
    public FrameInput Pump()
    {
        // The first call returns the input given to the constructor. After that, each call sends
        // the built frame and receives the next input.
        if (_frameOpen)
        {
            FrameOutput frame = BuildFrame();
            _input = _exchange.Exchange(in frame);
        }
        _frameOpen = true;
        FrameMs = _input.ElapsedMilliseconds;
        // Close throws before the clock advances, so the closing frame's milliseconds never reach
        // the world.
        if (((PrototypeButtons)_input.PressedButtons).HasFlag(PrototypeButtons.CloseWindow))
            throw new QuitGameException();
        // A frozen clock drops the frame's milliseconds rather than saving them for later.
        if (ClockRuns)
            World.ClockMs += FrameMs;
        return _input;
    }

    // Whether the frame's pump holds any bit of a button — the typed reading both event pumps use.
    public static bool Pressed(in FrameInput input, PrototypeButtons button) =>
        (input.PressedButtons & (ushort)button) != 0;

    unsafe FrameOutput BuildFrame()
    {
        // The checksum covers the world, screen, clock flag and frame ms in this order. Any change
        // to the order changes every frame's value.
        Fnv1a64 checksum = new();
        World.AddTo(ref checksum);
        checksum.Add((int)Screen);
        checksum.Add(ClockRuns ? 1 : 0);
        checksum.Add(FrameMs);
        World.WriteScene(_objects);
        fixed (SceneObject* objects = _objects)
        {
            SceneAtmosphere atmosphere =
                new(new SceneColor(0, 0, 0), 128, unchecked((int)(World.ClockMs / 60_000)));
            SceneFrame scene = new(
                World.ClockMs,
                0, -1, default, atmosphere,
                objects, _objects.Length, null, 0, null, 0);
            return new FrameOutput(_input.FrameNumber, checksum.Value, (byte)Screen, scene);
        }
    }

}

// The screen choice reaching the shell: typed through every exception, never a string code.
public sealed class QuitGameException : Exception
{
    public QuitGameException() : base("quit the game")
    {
    }
}

public sealed class LoadGameException : Exception
{
    public int Slot { get; init; }
}
