using QUAVIRA.HostApi;

namespace QUAVIRA.Runner.Prototype;

/// <summary>The prototype's general-status screen; the world keeps stepping while it shows.</summary>
public sealed class StatusScreen
{
    private readonly FramePump _pump;
    private readonly Requester _requester;

    /// <param name="pump">The window's one loop.</param>
    /// <param name="requester">The requester Menu opens.</param>
    public StatusScreen(FramePump pump, Requester requester)
    {
        _pump = pump;
        _requester = requester;
    }

    /// <summary>The status screen, until Close. Menu opens the requester.</summary>
    public void Run()
    {
        // The previous screen is restored in the finally block, even when the requester leaves
        // through Load or Quit.
        PrototypeScreen prior = _pump.Screen;
        _pump.Screen = PrototypeScreen.Status;
        try
        {
            bool open = true;
            while (open)
            {
                FrameInput input = _pump.Pump();
                // The world steps on every frame, including the one that closes or opens the menu.
                // It does not step while the requester runs its own frames.
                _pump.World.Step(_pump.FrameMs);
                if (FramePump.Pressed(input, PrototypeButtons.Close))
                    open = false;
                else if (FramePump.Pressed(input, PrototypeButtons.Menu))
                    _requester.Run();
            }
        }
        finally
        {
            _pump.Screen = prior;
        }
    }
}
