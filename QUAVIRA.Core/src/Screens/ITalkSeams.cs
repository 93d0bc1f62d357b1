/*
 * Declares member talk calls: speaking, clicking the view, and two member checks.
 */
namespace QUAVIRA.Core.Screens;

public interface ITalkSeams
{
    void Say(int member);

    void ClickView(int member);

    bool CanAct(int member);

    bool CanTakeMode(int member);
}
