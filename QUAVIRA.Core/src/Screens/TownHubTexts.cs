/*
 * Builds the town hub's messages out of a string table: lists come from runs of consecutive ids,
 * single messages from fixed offsets past one base id. With then puts a name into a message that
 * carries a marker.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QUAVIRA.Core.Text;

namespace QUAVIRA.Core.Screens;

/// <summary>The messages of the town selection and the train and the ship and the arrival.</summary>
public sealed record TownHubTexts(
    IReadOnlyList<string> TownCall, IReadOnlyList<string> TownName,
    IReadOnlyList<string> GateLines, IReadOnlyList<string> ShopNames,
    string EnterFormat, string QuitQuestion, string ExitHint, string LoadHint,
    string OptionsHint, string GoToFormat, string AssembleHint, string StartHint,
    string SelectFormat, string PoolFormat, string ReviewHint, string NeedShip)
{
    /// <summary>
    /// How many consecutive ids each list reads.
    /// </summary>
    const int Towns = 3, Gates = 12, Shops = 17;
    /// <summary>
    /// Single messages sit at this base plus an offset, so EnterFormat is id 8513 and NeedShip id
    /// 8677.
    /// </summary>
    const int HubBase = 8500;
    /// <summary>
    /// Each list starts at its base, so TownCall reads ids 8750 to 8752.
    /// </summary>
    const int TownNameBase = 8700, TownCallBase = 8750, GateBase = 8800, ShopBase = 8850;

    /// <summary>The messages out of the string table.</summary>
    public static TownHubTexts From(StringTable strings) => new(
        RangeOf(strings, TownCallBase, Towns), RangeOf(strings, TownNameBase, Towns),
        RangeOf(strings, GateBase, Gates), RangeOf(strings, ShopBase, Shops),
        strings.Text(HubBase + 13), strings.Text(HubBase + 14), strings.Text(HubBase + 15), strings.Text(HubBase + 17),
        strings.Text(HubBase + 18), strings.Text(HubBase + 107), strings.Text(HubBase + 108), strings.Text(HubBase + 109),
        strings.Text(HubBase + 110), strings.Text(HubBase + 111), strings.Text(HubBase + 112), strings.Text(HubBase + 177));

    /// <summary>
    /// Reads count ids from first up, keeping their order.
    /// </summary>
    static string[] RangeOf(StringTable strings, int first, int count) =>
        Enumerable.Range(first, count).Select(strings.Text).ToArray();

    /// <summary>A message with its name in place of the marker.</summary>
    public static string With(string format, string name)
    {
        int mark = format.IndexOf("%s", StringComparison.Ordinal);
        // Only the first marker is replaced, and a message without one comes back unchanged: "Go
        // to %s" with "Port" gives "Go to Port".
        return mark < 0 ? format : format[..mark] + name + format[(mark + 2)..];
    }
}
