using QUAVIRA.Game;
using QUAVIRA.HostApi;

namespace QUAVIRA.Runner.Prototype;

/// <summary>
/// The prototype shell's deterministic world under a menu: the play screen runs, the
/// status screen interrupts it under the same deterministic input, the clock only
/// advances on what the device reports every frame, and the world is a seed's
/// deterministic function alone.
/// </summary>
public sealed class PrototypeGame
{
    public const uint WorldSeed = 0x2545_F491;

    readonly FramePump _pump;
    readonly StatusScreen _status;
    /// <summary>
    /// This stays null until the first save.
    /// </summary>
    StandInWorld? _saved;   // the off-device save

    PrototypeGame(FrameInput first, IFrameExchange exchange)
    {
        _pump = new FramePump(first, exchange) { World = new StandInWorld(WorldSeed) };
        _status = new StatusScreen(_pump, new Requester(_pump, Save));
    }

    public static void Main(FrameInput first, IFrameExchange exchange) =>
        new PrototypeGame(first, exchange).Run();

    enum TopState { Play, Load, End }

    // A load replaces the running world and restarts the play loop — the recorded
    // sequence all over again, from the off-device save's own world.
    void Run()
    {
        TopState state = TopState.Play;
        while (state is not TopState.End)
        {
            try
            {
                switch (state)
                {
                    // Play never returns; it leaves only through a load or quit exception.
                    case TopState.Play:
                        Play();
                        break;
                    case TopState.Load:
                        // A copy keeps the save intact for later loads. With no save, the world
                        // starts fresh from WorldSeed.
                        _pump.World = _saved?.Copy() ?? new StandInWorld(WorldSeed);
                        state = TopState.Play;
                        break;
                }
            }
            catch (LoadGameException) { state = TopState.Load; }
            catch (QuitGameException) { state = TopState.End; }
        }
    }

    void Play()
    {
        // Screen and clock are reset here, because a screen that threw may have left them changed
        // or frozen.
        _pump.Screen = PrototypeScreen.Play;
        _pump.ClockRuns = true;
        while (true)
        {
            FrameInput input = _pump.Pump();
            // The world steps by the milliseconds just reported, and the next Pump draws it.
            _pump.World.Step(_pump.FrameMs);
            if (FramePump.Pressed(in input, PrototypeButtons.Status))
                _status.Run();
        }
    }

    // The off-device save screen's only action — a deep copy of the world.
    void Save() => _saved = _pump.World.Copy();
}
