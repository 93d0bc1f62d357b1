using QUAVIRA.HostApi;
using QUAVIRA.Runner.Assets;
using QUAVIRA.Runner.Flow;
using QUAVIRA.Runner.Menus;
using QUAVIRA.Runner.Walk;

namespace QUAVIRA.Runner.Playthrough;

/// <summary>The runner loop a scripted playthrough drives: step the program's flow on each played input and publish the screen it reports,
/// taking inputs from the script until the script is done, the turn limit is reached, or the caller stops it. Saves are kept in memory.</summary>
public sealed class PlaythroughRun
{
    /// <summary>One playthrough over <paramref name="files"/>: the starting seed the flow's clock counts from, and the members a new game
    /// in it would need.</summary>
    public PlaythroughRun(IGameFiles files, uint seed, int members = 6)
    {
        _seed = seed;
        // The clock is read on each call, so the flow sees the seed plus all elapsed time played
        // so far.
        Flow = new ProgramFlow(files, Saves, () => _seed + _elapsedMs,
                               FrontScreen.Open(files) ?? throw new InvalidOperationException("the game folder has no string table"));
        // Settings are replaced after the flow is built, so the flow starts from its own defaults.
        Flow.Settings = GameplaySettings.WithOriginalViewDistance(Flow.Settings).ForScriptedRun();
        View = new PlaythroughView(Flow);
        Script = new PlaythroughScript(View, members);
    }

    /// <summary>The in-memory save folder the flow reads and writes.</summary>
    public MemorySaveFolder Saves { get; } = new MemorySaveFolder(new Dictionary<int, byte[]>(), new DateTime(2026, 11, 27, 12, 0, 0));

    /// <summary>The program's own flow.</summary>
    public ProgramFlow Flow { get; }

    /// <summary>The screen the flow reports, published for the view.</summary>
    public PlaythroughView View { get; }

    /// <summary>The script the runner takes its inputs from.</summary>
    public PlaythroughScript Script { get; }

    /// <summary>The turns played so far.</summary>
    public int Turns { get; private set; }

    /// <summary>Invoked right before each played input is turned.</summary>
    public Action<PlaythroughRun, FrameInput>? Playing { get; set; }

    /// <summary>Invoked right after each turn is published: the view holds the screen the program shows for this input.</summary>
    public Action<PlaythroughRun>? Played { get; set; }

    /// <summary>Plays until the script is done, <paramref name="mostTurns"/> are played or <paramref name="stop"/> says (checked between
    /// turns). Returns whether the script is done, otherwise what <paramref name="stop"/> says last.</summary>
    public bool Run(int mostTurns, Func<bool>? stop = null)
    {
        // The turn limit and stop are checked before each turn. A limit at or below Turns plays
        // nothing.
        while (Turns < mostTurns && !Script.Done && stop?.Invoke() != true)
            Play(Script.Next());
        // When the script is not done, stop is invoked once more here, so the result reflects a
        // fresh answer.
        return Script.Done || (stop?.Invoke() ?? false);
    }

    /// <summary>Turns one input of the place the program is at — the load dialogue, the walk, the new-game screen or the front screen —
    /// and publishes the screen it reports.</summary>
    public void Play(FrameInput input)
    {
        // Playing runs before this input's time is added, so it sees the previous turn's clock.
        Playing?.Invoke(this, input);
        _elapsedMs += input.ElapsedMilliseconds;
        Turn(input);
        // An input counts as a turn even when the stage matches no case.
        Turns++;
        Played?.Invoke(this);
    }

    private void Turn(FrameInput input)
    {
        // The stage is read once per input, so a stage change made during this turn applies to the
        // next input.
        switch (Flow.Stage)
        {
            case ProgramStage.Load:
                View.Screen = Flow.Load.Turn(input.MouseX, input.MouseY, input.Pointer, input.ElapsedMilliseconds, input.Typed);
                Flow.LoadTurned();
                break;
            case ProgramStage.Walk:
                var output = Flow.Walk.Frame(input);
                View.Screen = output.Screen;
                if (output.Ended)
                    Flow.WalkEnded();
                break;
            case ProgramStage.NewGame:
                // This is set before the turn, so this input's screen uses it.
                Flow.NewGame.Town.WideColumns = input.WideColumns;
                View.Screen = Flow.NewGame.Turn(input.MouseX, input.MouseY, input.Pointer, input.ElapsedMilliseconds, input.Typed.ToArray());
                Flow.NewGameTurned(false);
                break;
            case ProgramStage.Front:
                var front = Flow.Front;
                View.Screen = front.Turn(input.MouseX, input.MouseY, input.Pointer, input.ElapsedMilliseconds, input.Typed);
                if (front.Choice == FrontChoice.Start)
                    Flow.BeginNewGame(atHub: true);
                break;
            // Any other stage leaves the last published screen in the view.
            default:
                break;
        }
    }

    private readonly uint _seed;
    private uint _elapsedMs;
}
