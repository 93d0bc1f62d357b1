/*
 * Declares how the inn layout is built from a party count, its balls and a roster list.
 */
namespace QUAVIRA.Core.Screens;

public interface IInnLayout
{
    ScreenLayout Build(int partyCount, IReadOnlyList<InnBall> balls, IReadOnlyList<int> roster);
}
