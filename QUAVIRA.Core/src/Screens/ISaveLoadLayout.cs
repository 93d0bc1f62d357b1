/*
 * Declares the save and load screen layout and a pointer pick that returns a nullable command and
 * argument pair.
 */
using QUAVIRA.Core.Text;

using QUAVIRA.Core.Screens;

namespace QUAVIRA.Core.Screens;

public interface ISaveLoadLayout
{
    ScreenLayout Build(SaveLoadScreen screen);

    (SaveLoadCommand Command, int Argument)? Pick(ScreenPointer pointer);
}
