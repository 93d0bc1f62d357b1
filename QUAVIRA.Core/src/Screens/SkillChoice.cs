using QUAVIRA.Core.Characters;
using QUAVIRA.Core.Sound;

namespace QUAVIRA.Core.Screens;

/// <summary>
/// The creation screen for picking a skill.
/// </summary>
/// <remarks>
/// One pick per round. <see cref="Result"/> is 1 when continued, 0 when backed out after a pick and
/// -1 when backed out without one.
/// </remarks>
public sealed class SkillChoice
{
    private PartyMember _member;
    private bool _confirm;
    private CreationTables _tables;
    private ICreationLayout _layout;
    private SoundCues? _sounds;

    private const int MostListed = 20;
    private const int MostLevel = 12;
    private const int Raise = 100;
    private const int StudyBonus = 25;

    /// <param name="confirm">
    /// Whether a pick waits for the Continue ball; otherwise picking ends the screen.
    /// </param>
    public SkillChoice(PartyMember member, bool confirm, CreationTables tables, ICreationLayout layout, SoundCues? sounds = null)
    {
        _member = member;
        _confirm = confirm;
        _tables = tables;
        _layout = layout;
        _sounds = sounds;
        Ball = new CreationBall(_sounds);
        Result = -1;
        Layout = ScreenLayout.Empty;
        Scroll = new ScrolledList(2);
    }

    /// <summary>The exit ball's pause.</summary>
    public CreationBall Ball { get; }

    /// <summary>Whether a skill has been picked.</summary>
    public bool Picked { get; private set; }

    /// <summary>1 when continued, 0 or -1 when backed out.</summary>
    public int Result { get; private set; }

    /// <summary>Whether the screen has ended.</summary>
    public bool Closed { get; private set; }

    /// <summary>This frame's layout.</summary>
    public ScreenLayout Layout { get; private set; }

    /// <summary>The list's scroll position.</summary>
    public ScrolledList Scroll { get; }

    /// <summary>Called each frame once the layout under the mouse has been read.</summary>
    public Action? InputRead { get; set; }

    /// <summary>The skills listed: the known ones, then trainable ones, in order.</summary>
    public IReadOnlyList<int> Listed()
    {
        // Skills are numbered 1 to 32, so SkillPoints needs at least 33 entries.
        var all = Enumerable.Range(1, 32);
        var known = all.Where(s => _member.SkillPoints[s] > 0).ToList();
        // With up to 20 known skills the list holds 20; with more, the cap of 33 lets every known
        // skill stay.
        int most = known.Count > MostListed ? 33 : MostListed;

        // Trainable skills are taken from the highest number down, so when the cap is reached the
        // low-numbered ones drop out. For example, 5 known and 30 trainable keep the 15 highest
        // trainable, and the whole list is then sorted by number.
        var trainable = all.Reverse().Where(s => _member.SkillPoints[s] <= 0 && _tables.CanTrain(s, _member.ClassCode));
        return known.Take(most).Concat(trainable).Take(most).Order().ToList();
    }

    /// <summary>One frame, the mouse's reading of it.</summary>
    public void Turn(ScreenPointer pointer, int elapsedMs)
    {
        Scroll.CountDown(elapsedMs);
        Scroll.Move(pointer.Wheel, Listed().Count);
        Layout = _layout.Skills(Listed(), _confirm && Picked, Scroll);
        var under = Layout.Field(Layout.FieldAt(pointer.X, pointer.Y));
        InputRead?.Invoke();

        if (Ball.Pressed != CreationCommand.None)
        {
            var command = Ball.Run(elapsedMs);
            if (command == CreationCommand.Back)
            {
                // Backing out after a pick keeps the added points on the member.
                Result = Picked ? 0 : -1;
                Closed = true;
            }
            else if (command == CreationCommand.Continue)
            {
                Result = 1;
                Closed = true;
            }

            return;
        }

        // Only clicks act here; the wheel was already applied above.
        if (under == null || !pointer.Clicked) return;

        switch ((CreationCommand)under.Command)
        {
            case CreationCommand.Continue:
            case CreationCommand.Back:
                Ball.Press((CreationCommand)under.Command);
                break;
            case CreationCommand.Scroll:
                _sounds?.Play(23);
                Scroll.Press(under.Argument, Listed().Count);
                break;
            case CreationCommand.Skill:
                // Once a skill is picked, further skill clicks do nothing.
                if (!Picked) Pick(under.Argument);
                break;
        }
    }

    private void Pick(int skill)
    {
        // A base level of 12 or more refuses the pick, and Picked stays false.
        if (_member.BaseSkillLevel(skill) >= MostLevel)
        {
            _sounds?.Play(22);
            return;
        }

        _sounds?.Play(23);

        Picked = true;

        // The pick adds 100 points, or 125 for a quick learner.
        _member.SkillPoints[skill] += Raise;
        if (_member.HasTrait(Trait.QuickLearner)) _member.SkillPoints[skill] += StudyBonus;
        if (!_confirm)
        {
            // Without confirmation, the screen closes at once as continued, skipping the ball's
            // pause.
            Result = 1;
            Closed = true;
        }
    }
}
