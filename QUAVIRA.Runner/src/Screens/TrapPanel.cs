using System.Globalization;
using QUAVIRA.Content.Journal;
using QUAVIRA.Core.Screens;
using QUAVIRA.Core.Text;
using QUAVIRA.Runner.Walk;

namespace QUAVIRA.Runner.Screens;

/// <summary>
/// The trap panel's words and pictures, read out of the language tables the way the center message is: the
/// window title is text 5116 for picking the lock or 5107 for disarming the trap, the name is the trap-name
/// line for the kind (the lock has a place where its level goes; the others are said alone), and the bars,
/// buttons and devices are panel pictures.
/// </summary>
internal static class TrapPanel
{
    private const int PickLock = 5116;
    private const int DisarmTrap = 5107;
    private const int TrapNames = 9800;
    private const int MostStars = 8;

    private static readonly IReadOnlyList<string> ButtonSets = ["disarm", "bash", "stop"];
    private static readonly IReadOnlyList<string> DeviceSets = ["normal", "twitch", "cleared", "decoy"];

    /// <summary>
    /// The transient texts and pictures, only while the panel is open.
    /// </summary>
    public static void Add(TrapRequest trap, StringTable? strings, Dictionary<string, string> texts, Dictionary<string, IReadOnlyList<PanelPicture>> pictures)
    {
        // A closed panel adds nothing, and this method never removes keys that an earlier call put
        // in.
        if (trap is not { Open: true } || strings is null)
        {
            return;
        }

        pictures["trap.back"] = [new PanelPicture("back", 0)];
        texts["trap.title"] = strings.Text(trap.Kind == 0 ? PickLock : DisarmTrap);

        var name = strings.Text(TrapNames + trap.Kind);

        // Only the lock's line has the level where its format belongs.
        texts["trap.name"] = trap.Kind == 0 ? name.Replace("%d", trap.Level.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal) : name;

        // One star for every three levels, at least one and at most eight.
        pictures["trap.stars"] = [.. Enumerable.Repeat(new PanelPicture("star", 0), Math.Clamp(trap.Level / 3 + 1, 1, MostStars))];

        // Scaled to 0..103 to pick the band. Percent 33 gives 33, which is low; 34 gives 35, which
        // is middle; 67 gives 69, which is high.
        var percent = Math.Clamp(trap.Percent * 103 / 100, 0, 103);

        texts["trap.bar.empty"] = "100";
        // Only one band gets the text, and it shows the unscaled percent.
        texts[percent > 68 ? "trap.bar.high" : percent > 34 ? "trap.bar.middle" : "trap.bar.low"] = trap.Percent.ToString(CultureInfo.InvariantCulture);

        // Device must return 0 to 3, the range of DeviceSets.
        pictures["trap.devices"] = [.. Enumerable.Range(0, 9).Select(d => new PanelPicture(DeviceSets[trap.Device(d)], d))];
        pictures["trap.buttons"] = [.. Enumerable.Range(0, 3).Select(b => new PanelPicture(ButtonSets[b] + (trap.Pressed(b) ? ".down" : ""), 0))];
    }
}
