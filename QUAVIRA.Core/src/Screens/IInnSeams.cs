/*
 * Declares inn callbacks: Create and Review take a slot and a completion Action, and Ask reports
 * its answer as an int.
 */
namespace QUAVIRA.Core.Screens;

public interface IInnSeams
{
    void Create(int slot, Action done);

    void Review(int slot, Action done);

    void Ask(string text, bool question, Action<int> answered);

    void Revert();
}
