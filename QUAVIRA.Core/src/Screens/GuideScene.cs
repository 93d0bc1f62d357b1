/*
 * Runs one talk for as long as the scene stays open. Each Turn lets the talk hear, animate and
 * advance its queue, then moves or starts the dialog drag, and closes the scene on Escape. Once
 * the scene is left, Turn does nothing.
 */
namespace QUAVIRA.Core.Screens;

// One talk scene, the same for the guildmaster and the keeper.
public sealed class GuideScene : IBuildingSeams
{
    public const int Guildmaster = 21;
    public const int Keeper = 24;
    private const byte Escape = 27;

    public DialogDrag Dialog { get; } = new();
    public List<string> Asked { get; } = new();

    public GuideScene(Func<IBuildingSeams, BuildingTalk> talk, int member)
    {
        // The factory receives this scene as its seams, so the talk can report back through
        // IBuildingSeams.
        Talk = talk(this);
        Talk.Greet(member);
    }

    public BuildingTalk Talk { get; }
    public bool Left { get; private set; }

    public void Turn(ScreenPointer pointer, bool onSkull, int elapsedMs, IReadOnlyList<byte> typed)
    {
        if (Left)
            return;
        Talk.Hear(elapsedMs);
        Talk.Frame(elapsedMs);
        if (Dialog.Active)
            Dialog.Move(pointer);
        else if (onSkull && pointer.Held && pointer.Clicked)
            Dialog.Begin(pointer.Y, false);
        Talk.QueueTurn(elapsedMs);
        // 27 is the Escape key code. It is checked last, so this turn's talk steps still run.
        if (typed.Contains(Escape))
            Left = true;
    }

    // Closes the scene.
    public void Leave() => Left = true;

    void IBuildingSeams.Asked(string what) => Asked.Add(what);
}
