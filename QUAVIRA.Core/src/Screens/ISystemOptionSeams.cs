/*
 * Declares system option calls; the save screen and Ask both report back through an int callback.
 */
namespace QUAVIRA.Core.Screens;

public interface ISystemOptionSeams
{
    void SaveScreen(Action<int> closed);

    void Ask(string question, Action<int> answered);

    void OptionsScreen();

    void LeaveGame();
}
