/*
 * Turns a screen kind and a command number into a name for display. On each listed screen, command
 * 0 reads "Text". Other numbers take the member name from that screen's command enum, or their
 * invariant digits when no member matches.
 */
using System;
using System.Globalization;
using QUAVIRA.Core.Screens;
using QUAVIRA.HostApi;
using QUAVIRA.Runner.Menus;

namespace QUAVIRA.Runner.Screens;

public static class ScreenCommandNames
{
    /// <summary>The name of a command, for display.</summary>
    public static string Of(ScreenKind screen, int command)
    {
        // SaveLoad shifts its commands down by one: command 3 names SaveLoadCommand value 2, and 5
        // or above reads "Slot". Unlisted screens get the plain number.
        string? named = screen switch
        {
            ScreenKind.TownHub => Named<TownCommand>(command),
            ScreenKind.MemberSheet => Named<SheetCommand>(command),
            ScreenKind.SaveLoad => command == 0 ? "Text" : command - 1 >= 4 ? "Slot" : ((SaveLoadCommand)(command - 1)).ToString(),
            ScreenKind.Request => Named<RequestCommand>(command),
            ScreenKind.Menu => Named<MenuCommand>(command),
            ScreenKind.Inn => Named<InnCommand>(command),
            ScreenKind.Graveyard => Named<GraveCommand>(command),
            ScreenKind.Creation => Named<CreationCommand>(command),
            ScreenKind.Building => Named<BuildingCommand>(command),
            ScreenKind.Front => Named<FrontCommand>(command),
            ScreenKind.Options => Named<OptionsCommand>(command),
            _ => command.ToString(CultureInfo.InvariantCulture),
        };

        return named;
    }

    /// <summary>
    /// A number with no member in T, such as 999, comes back as its digits.
    /// </summary>
    private static string? Named<T>(int command) where T : struct, Enum
        => command == 0 ? "Text"
            : Enum.IsDefined(typeof(T), command) ? Enum.GetName(typeof(T), command)
            : command.ToString(CultureInfo.InvariantCulture);
}
