/*
 * Declares two calls a building screen makes: one to leave and one passing a question string.
 */
namespace QUAVIRA.Core.Screens;

public interface IBuildingSeams
{
    void Leave();

    void Asked(string what);
}
