/*
 * Declares a 16-bit value lookup on a town map by town, frame, x and y.
 */
namespace QUAVIRA.Core.Screens;

public interface ITownMap
{
    ushort ValueAt(int town, int frame, int x, int y);
}
