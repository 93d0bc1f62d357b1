namespace QUAVIRA.Core.Screens;

/// <summary>
/// The two lists of the skill page scroll apart, with their arrows or the wheel:
/// skills two to a row, traits a row each.
/// </summary>
public sealed class SkillPageScroll
{
    private const int TraitArrows = 2;

    public SkillPageScroll(bool originalLimits = false)
    {
        Skills = new ScrolledList(2) { OriginalLimits = originalLimits };
        Traits = new ScrolledList(1) { OriginalLimits = originalLimits };
    }

    public ScrolledList Skills { get; }

    public ScrolledList Traits { get; }

    public void CountDown(int elapsedMs)
    {
        Skills.CountDown(elapsedMs);
        Traits.CountDown(elapsedMs);
    }

    /// <summary>
    /// True when an arrow click or the wheel was taken by one of the lists.
    /// </summary>
    public bool Take(SheetPick pick, ScreenPointer pointer, int skills, int traits, Sound.SoundCues? sounds)
    {
        if (pick.Command == SheetCommand.ListScroll && pointer.Clicked)
        {
            sounds?.Play(23);
            // Arguments 0 and 1 are the skill arrows and 2 and 3 the trait arrows. Modulo 2 turns
            // each into Up or Down.
            bool traitList = pick.Argument >= TraitArrows;
            (traitList ? Traits : Skills).Press(pick.Argument % TraitArrows, traitList ? traits : skills);
            return true;
        }
        if (pointer.Wheel == 0)
        {
            return false;
        }
        bool overTraits = (pick.Command == SheetCommand.BookElement && pick.Group == 1)
            || (pick.Command == SheetCommand.ListScroll && pick.Argument >= TraitArrows);
        // The wheel goes to the traits when the pointer is over them or when only the traits
        // scroll. Otherwise it goes to the skills, which ignore it if they do not scroll. The
        // wheel counts as taken either way.
        bool scrollTraits = Traits.Scrolls(traits) && (overTraits || !Skills.Scrolls(skills));
        (scrollTraits ? Traits : Skills).Move(pointer.Wheel, scrollTraits ? traits : skills);
        return true;
    }
}
