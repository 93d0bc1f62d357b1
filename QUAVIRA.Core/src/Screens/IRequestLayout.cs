/*
 * Declares plain and text-entry request layouts, and maps a pointer to a left, right or no
 * command.
 */
using QUAVIRA.Core.Text;

using QUAVIRA.Core.Screens;

namespace QUAVIRA.Core.Screens;

public interface IRequestLayout
{
    ScreenLayout Build(string text, int pressed);

    ScreenLayout BuildText(TextRequestForm form, string prompt, string text, bool cursor, int pressed);

    RequestCommand Pick(ScreenPointer pointer);
}
