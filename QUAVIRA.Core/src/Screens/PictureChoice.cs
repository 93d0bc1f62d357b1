using QUAVIRA.Core.Sound;

namespace QUAVIRA.Core.Screens;

/// <summary>
/// A creation screen's picture menu.
/// </summary>
/// <remarks>
/// Clicking a picture picks it; the Back ball cancels. <see cref="Result"/> is the picture picked,
/// <c>-1</c> if cancelled.
/// </remarks>
public sealed class PictureChoice
{
    private CreationStage _stage;
    private int _count;
    private ICreationLayout _layout;
    private SoundCues? _sounds;
    public PictureChoice(CreationStage stage, int count, ICreationLayout layout, SoundCues? sounds = null)
    {
        _stage = stage;
        _count = count;
        _layout = layout;
        _sounds = sounds;
        Ball = new CreationBall(_sounds);
        Result = -1;
        Layout = ScreenLayout.Empty;
        Pointed = -1;
    }

    /// <summary>The pressed exit ball's pause.</summary>
    public CreationBall Ball { get; }

    /// <summary>The picture picked, -1 if cancelled.</summary>
    public int Result { get; private set; }

    /// <summary>Whether the menu has ended.</summary>
    public bool Closed { get; private set; }

    /// <summary>This frame's layout.</summary>
    public ScreenLayout Layout { get; private set; }

    /// <summary>The picture under the mouse, -1 for none.</summary>
    public int Pointed { get; private set; }

    /// <summary>Called each frame once the layout under the mouse has been read.</summary>
    public Action? InputRead { get; set; }

    /// <summary>One frame, the mouse's reading of it.</summary>
    public void Turn(ScreenPointer pointer, int elapsedMs)
    {
        // The layout is rebuilt and hit-tested every frame, so a click always lands on what this
        // frame shows.
        Layout = _layout.Pictures(_stage, _count);
        var under = Layout.Field(Layout.FieldAt(pointer.X, pointer.Y));
        InputRead?.Invoke();

        // While the ball sinks, the mouse is ignored; only Back is ever pressed here, and it ends
        // the menu with Result still -1.
        if (Ball.Pressed != CreationCommand.None)
        {
            if (Ball.Run(elapsedMs) == CreationCommand.Back) Closed = true;
            return;
        }

        // Hover is tracked by the raw command number 1 and updates even without a click.
        Pointed = under?.Command == 1 ? under.Argument : -1;
        if (!pointer.Clicked || under == null) return;

        switch ((CreationCommand)under.Command)
        {
            case CreationCommand.Picture:
                _sounds?.Play(23);
                // A picked picture closes at once without the ball's pause.
                Result = under.Argument;
                Closed = true;
                break;
            case CreationCommand.Back:
                Ball.Press(CreationCommand.Back);
                break;
        }
    }
}
