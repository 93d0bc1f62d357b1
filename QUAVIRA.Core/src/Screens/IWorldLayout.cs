/*
 * Declares the world layout built from a WorldInterface, with pointer picks and a view test.
 */
namespace QUAVIRA.Core.Screens;

public interface IWorldLayout
{
    ScreenLayout Build(WorldInterface ui);

    WorldPick Pick(ScreenPointer pointer);

    bool InView(ScreenPointer pointer);
}
