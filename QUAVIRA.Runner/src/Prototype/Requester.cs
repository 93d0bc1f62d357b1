using QUAVIRA.HostApi;

namespace QUAVIRA.Runner.Prototype;

/// <summary>The prototype's requester: save, load, cancel or quit. Save runs the caller's save action and closes; Load and Quit leave
/// through their exceptions; Cancel puts the previous screen back.</summary>
public sealed class Requester
{
    private readonly FramePump _pump;
    private readonly Action _save;

    /// <summary>A Requester that has been handed its save action (the caller owns <paramref name="save"/>).</summary>
    public Requester(FramePump pump, Action save)
    {
        _pump = pump;
        _save = save;
    }

    /// <summary>The requester, until Save saves, Load loads, Cancel puts it all back, or Q asks to quit. The load is a
    /// `LoadGameException`.</summary>
    public void Run()
    {
        // The screen and clock flag are saved first so the finally block can put them back on
        // every exit: Save's return, Cancel, and the Load and Quit exceptions.
        PrototypeScreen prior = _pump.Screen;
        var priorRuns = _pump.ClockRuns;
        _pump.Screen = PrototypeScreen.Requester;
        // The clock stays stopped for as long as the requester shows.
        _pump.ClockRuns = false;
        try
        {
            FrameInput input;
            do
            {
                input = _pump.Pump();
                // Save, Load and Quit are tested before Cancel, so a frame pressing several of
                // them takes the first in that order.
                if (FramePump.Pressed(input, PrototypeButtons.Save))
                {
                    _save();
                    return;
                }
                if (FramePump.Pressed(input, PrototypeButtons.Load))
                    throw new LoadGameException();
                if (FramePump.Pressed(input, PrototypeButtons.Quit))
                    throw new QuitGameException();
            }
            while (!FramePump.Pressed(input, PrototypeButtons.Cancel));
        }
        finally
        {
            _pump.Screen = prior;
            _pump.ClockRuns = priorRuns;
        }
    }
}
