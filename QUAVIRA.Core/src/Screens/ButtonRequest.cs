using QUAVIRA.Core.Sound;

namespace QUAVIRA.Core.Screens;

/// <summary>
///     A two button request: text over a left (yes) and a right (no) button.
///     The window plays its cue as it comes up, a press gives its click and
///     the button lights for half a second, then the request ends and the
///     caller carries the answer on.
/// </summary>
public sealed class ButtonRequest
{
    /// <summary>The pressed button stays lit this long.</summary>
    public const int PressMs = 500;

    private readonly IRequestLayout _layout;
    private readonly SoundCues? _sounds;
    private readonly bool _warning;
    private bool _opened;

    public ButtonRequest(string text, IRequestLayout layout, SoundCues? sounds = null,
        bool warning = false)
    {
        Text = text;
        _layout = layout;
        _sounds = sounds;
        _warning = warning;
        Pressed = -1;
        Layout = ScreenLayout.Empty;
    }

    /// <summary>The question the window asks.</summary>
    public string Text { get; }

    /// <summary>1 for the left (yes) button, 0 for the right.</summary>
    public int Answer { get; private set; }

    /// <summary>Which button (if any) is lit: 1 for the left (yes), 0 for the right.</summary>
    public int Pressed { get; private set; }

    /// <summary>Millis the pressed button can stay lit, only nonzero once the answer is in.</summary>
    public int PressLeft { get; private set; }

    /// <summary>The answer is in and its button has been lit for the window.</summary>
    public bool Closed { get; private set; }

    /// <summary>The layout drawn this turn.</summary>
    public ScreenLayout Layout { get; private set; }

    /// <summary>The command under the pointer this turn.</summary>
    public RequestCommand LastPick { get; private set; }

    /// <summary>Raised each turn once the pointer input has been read.</summary>
    public Action? InputRead { get; set; }

    /// <summary>What the request does this turn while its window is up.</summary>
    public void Turn(ScreenPointer pointer, int elapsedMs)
    {
        // Rebuilt before Pick each turn, so the pick reads the layout drawn this turn.
        Layout = _layout.Build(Text, Pressed);
        if (_warning)
        {
            // a warning shows its text in the warning look
            var warning = new List<ScreenElement>();
            // Only text elements take variant 1; the buttons keep theirs.
            warning.AddRange(Layout.Elements.Select(e => e.Kind != ScreenElementKind.Text
                ? e : e with { Variant = 1 }));
            Layout = new ScreenLayout(warning);
        }

        LastPick = _layout.Pick(pointer);
        InputRead?.Invoke();
        if (!_opened)
        {
            // the window comes up with its cue
            _opened = true;
            _sounds?.Play(25);
        }

        // While the button is lit, further clicks are ignored; the request closes on the turn the
        // time runs out.
        if (PressLeft > 0)
        {
            if (PressLeft > elapsedMs)
            {
                PressLeft -= elapsedMs;
                return;
            }

            Closed = true;
            return;
        }

        // A click off both buttons does nothing.
        if (!pointer.Clicked || LastPick == RequestCommand.None)
        {
            return;
        }

        _sounds?.Play(24);
        PressLeft = PressMs;
        // Left gives 1 and any other command gives 0; the answer and the lit button are always the
        // same.
        Answer = (Pressed = LastPick == RequestCommand.Left ? 1 : 0);
    }
}
