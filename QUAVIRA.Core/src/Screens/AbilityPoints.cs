using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Sound;

namespace QUAVIRA.Core.Screens;

/// <summary>
/// The creation screen for spending ability points.
/// </summary>
/// <remarks>
/// A click raises an ability by 1 while points are left and it is under <see cref="MostScore"/>; a
/// right-click lowers one raised here. <see cref="Result"/> is 0 when continued, -1 when backed out.
/// </remarks>
public sealed class AbilityPoints
{
    private PartyMember _member;
    private ICreationLayout _layout;
    private SoundCues? _sounds;

    /// <param name="points">The pool to spend on top of what the member already has.</param>
    public AbilityPoints(PartyMember member, int points, ICreationLayout layout, SoundCues? sounds = null)
    {
        _member = member;
        _layout = layout;
        _sounds = sounds;
        // One counter per ability. Points plus the sum of these always equals the starting pool.
        _added = new int[Abilities];
        Points = points;
        Ball = new CreationBall(_sounds);
        Result = -1;
        Layout = ScreenLayout.Empty;
    }

    private const int MostScore = 18;

    /// <summary>The number of abilities.</summary>
    private const int Abilities = 8;

    private readonly int[] _added;

    /// <summary>What's left of the pool.</summary>
    public int Points { get; private set; }

    /// <summary>What the player spent, per ability.</summary>
    public IReadOnlyList<int> Added => _added;

    /// <summary>The exit ball's pause.</summary>
    public CreationBall Ball { get; }

    /// <summary>0 when continued, -1 when backed out.</summary>
    public int Result { get; private set; }

    /// <summary>Whether the screen has ended.</summary>
    public bool Closed { get; private set; }

    /// <summary>This frame's layout.</summary>
    public ScreenLayout Layout { get; private set; }

    /// <summary>Called each frame once the layout under the mouse has been read.</summary>
    public Action? InputRead { get; set; }

    /// <summary>One frame, the mouse's reading of it.</summary>
    public void Turn(ScreenPointer pointer, int elapsedMs)
    {
        // The layout is told whether the pool is spent.
        Layout = _layout.Abilities(Points == 0);
        var under = Layout.Field(Layout.FieldAt(pointer.X, pointer.Y));
        InputRead?.Invoke();

        // During the sink, no ability can be raised or lowered.
        if (Ball.Pressed != CreationCommand.None)
        {
            var command = Ball.Run(elapsedMs);
            if (command == CreationCommand.Back)
            {
                // The raises stay on the member; Added records them.
                Result = -1;
                Closed = true;
            }
            else if (command == CreationCommand.Continue)
            {
                Result = 0;
                Closed = true;
            }

            return;
        }

        if (under == null) return;

        switch ((CreationCommand)under.Command)
        {
            case CreationCommand.Continue:
            case CreationCommand.Back:
                if (pointer.Clicked) Ball.Press((CreationCommand)under.Command);
                break;
            case CreationCommand.Ability:
                if (pointer.Clicked) Raise(under.Argument);
                else if (pointer.RightClicked) Lower(under.Argument);
                break;
        }
    }

    private void Raise(int ability)
    {
        // A raise is refused when the pool is empty or the score is already 18. A 17 with 3 points
        // left becomes 18 with 2, and the next click is refused.
        if (Points <= 0 || _member.Abilities[ability] >= MostScore)
        {
            _sounds?.Play(22);
            return;
        }

        _sounds?.Play(23);
        _added[ability]++;
        // The spend is recorded next to the score so that Lower can undo it exactly.
        _member.Abilities[ability]++;
        Points--;
    }

    private void Lower(int ability)
    {
        if (_added[ability] <= 0)
        {
            // Only what was spent here comes back off.
            _sounds?.Play(22);
            return;
        }

        _sounds?.Play(23);
        _added[ability]--;
        _member.Abilities[ability]--;
        Points++;
    }
}
