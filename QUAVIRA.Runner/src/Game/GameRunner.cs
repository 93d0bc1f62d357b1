using QUAVIRA.HostApi;

namespace QUAVIRA.Game;

/// <summary>
/// The pacing runner: the game's <see cref="GameMain"/> runs on a thread of its own, and each
/// <see cref="Advance"/> lets it run exactly one frame — the host's input goes in, the game's
/// next frame comes out, and the game waits in between. Dispose it to release the game's thread.
/// </summary>
public sealed class GameRunner : IDisposable
{
    readonly GameMain _main;
    readonly string? _threadName;
    readonly int? _stackSize;
    // The host's input for the game, and the game's frame for the host: each side releases the
    // other's semaphore and waits on its own, so only one of them runs at a time.
    readonly SemaphoreSlim _inputReady = new(0);
    readonly SemaphoreSlim _frameReady = new(0);
    Thread? _thread;
    FrameInput _input;
    FrameOutput _frame;
    Exception? _failure;
    volatile bool _ended;
    volatile bool _disposed;

    /// <param name="main">The game to run.</param>
    /// <param name="threadName">The game thread's name; null for "game".</param>
    /// <param name="stackSize">The game thread's stack in bytes; null for the default size.</param>
    public GameRunner(GameMain main, string? threadName = null, int? stackSize = null)
    {
        _main = main;
        _threadName = threadName;
        _stackSize = stackSize;
    }

    /// <summary>
    /// Runs the game one frame on <paramref name="input"/> and gives the frame it hands out. The
    /// first call starts the game with this input. Once the game has returned, the frame is an
    /// empty one with <see cref="FrameOutput.Ended"/> set and the input's frame number. A game
    /// that throws is rethrown here as a <see cref="GameThreadException"/>, and ends.
    /// </summary>
    public FrameOutput Advance(FrameInput input)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_ended)
            return EndFrame(input);
        _input = input;
        if (_thread is null)
        {
            // Background, so a game that never returns does not hold the process open.
            _thread = new Thread(Run, _stackSize ?? 0) { Name = _threadName ?? "game", IsBackground = true };
            _thread.Start();
        }
        else
            _inputReady.Release();
        _frameReady.Wait();
        if (_failure is { } failure)
        {
            // Reported once; the runner stays ended after it.
            _failure = null;
            throw new GameThreadException(failure);
        }
        return _ended ? EndFrame(input) : _frame;
    }

    static FrameOutput EndFrame(in FrameInput input) =>
        new(input.FrameNumber, 0, 0, default) { Ended = true };

    // The game thread: the game's whole run, then one last wake-up of the host.
    void Run()
    {
        try
        {
            _main(_input, new Exchanger(this));
        }
        catch (Released)
        {
            // Dispose unwound the game; nobody waits for it.
        }
        catch (Exception e)
        {
            _failure = e;
        }
        finally
        {
            _ended = true;
            _frameReady.Release();
        }
    }

    /// <summary>
    /// Releases the game's thread: a game waiting for its next input is unwound from its exchange,
    /// and the runner waits for its thread to finish.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        if (_thread is { IsAlive: true } thread)
        {
            _inputReady.Release();
            thread.Join();
        }
        _inputReady.Dispose();
        _frameReady.Dispose();
    }

    // Thrown inside the game when the runner is released, so the game's run unwinds.
    sealed class Released : Exception
    {
    }

    // The game's side; kept apart from the runner so the host cannot call it.
    sealed class Exchanger(GameRunner runner) : IFrameExchange
    {
        public FrameInput Exchange(in FrameOutput frame)
        {
            if (runner._disposed)
                throw new Released();
            runner._frame = frame;
            runner._frameReady.Release();
            runner._inputReady.Wait();
            if (runner._disposed)
                throw new Released();
            return runner._input;
        }
    }
}
