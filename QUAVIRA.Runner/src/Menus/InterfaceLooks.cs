using System;
using System.Collections.Generic;
using System.Linq;

namespace QUAVIRA.Runner.Menus;

/// <summary>One of the four screen parts a look is made of.</summary>
public sealed record LookPart(
    string Name,
    IReadOnlyList<string> Choices,
    string Original,
    Func<GameSettings, string> Get,
    Func<GameSettings, string, GameSettings> Set);

/// <summary>
/// The interface's three looks:
/// original  - the four parts at their originals;
/// custom    - not enhanced, with at least one part changed from its original;
/// enhanced  - the roomier screens, whatever you last chose for each part.
/// A look asks for some parts; it does not hold a value of its own.
/// </summary>
public static class InterfaceLooks
{
    public const string Enhanced = "enhanced";
    public const string Original = "original";
    public const string Custom = "custom";

    public static IReadOnlyList<string> Looks { get; } = [Enhanced, Original, Custom];

    public static IReadOnlyList<LookPart> Parts { get; } =
    [
        new("uiScaling", DisplaySettings.UiScalings, "sharp",
            s => s.Display.UiScaling, (s, v) => s with { Display = s.Display with { UiScaling = v } }),
        new("townView", DisplaySettings.TownViews, "original",
            s => s.Display.TownView, (s, v) => s with { Display = s.Display with { TownView = v } }),
        new("sideBands", DisplaySettings.SideBandFills, "black",
            s => s.Display.SideBands, (s, v) => s with { Display = s.Display with { SideBands = v } }),
        new("text", DisplaySettings.Texts, "hdOriginal",
            s => s.Display.Text, (s, v) => s with { Display = s.Display with { Text = v } }),
    ];

    /// <summary>Every part is at its original — not which look the game shows.</summary>
    public static bool IsOriginal(GameSettings s) => Parts.All(p => p.Get(s) == p.Original);

    /// <summary>
    /// One look per combination of parts: enhanced stays enhanced, and
    /// anything that is not exactly the original is custom.  It settles the
    /// look and nothing else — the choices the player made are their own.
    /// </summary>
    public static GameSettings Settle(GameSettings s) => s.Display.InterfaceLook == Enhanced
        ? s
        : WithLook(s, IsOriginal(s) ? Original : Custom, s.Display.EnhancedLook);

    /// <summary>Everything to the original; the roomier choices are kept.</summary>
    public static GameSettings ToOriginal(GameSettings s)
    {
        // Leaving enhanced, the live parts are the roomier choices, so they are saved here. From
        // original or custom they were saved on the way out of enhanced, and the saved set is
        // carried on unchanged.
        IReadOnlyDictionary<string, string> kept = s.Display.InterfaceLook == Enhanced
            ? Parts.ToDictionary(p => p.Name, p => p.Get(s))
            : s.Display.EnhancedLook;
        // Every part is set to its original, so Original is right without calling Settle.
        return WithLook(Parts.Aggregate(s, (a, p) => p.Set(a, p.Original)), Original, kept);
    }

    /// <summary>
    /// Back to the roomier choices the player was using before (a missing or
    /// unknown one takes the default).
    /// </summary>
    public static GameSettings ToEnhanced(GameSettings s)
    {
        // Without this, an empty saved set would push every part back to its default.
        if (s.Display.InterfaceLook == Enhanced)
        {
            return s;
        }
        GameSettings defaults = new();
        // A null saved set counts as empty, so every part takes its default.
        IReadOnlyDictionary<string, string> kept = s.Display.EnhancedLook ?? new Dictionary<string, string>();
        // Each part's Original is reused to carry the value to restore, so the same Aggregate over
        // Set applies. A missing name, or a saved value no longer among the part's Choices, takes
        // the part's value in a default GameSettings.
        IEnumerable<LookPart> parts = Parts.Select(p => p with
        {
            Original = kept.TryGetValue(p.Name, out string? v) && p.Choices.Contains(v)
                ? v
                : p.Get(defaults),
        });
        // The saved set is emptied because the live parts now hold the choices. ToOriginal reads
        // them back from the parts.
        return WithLook(parts.Aggregate(s, (a, p) => p.Set(a, p.Original)), Enhanced, new Dictionary<string, string>());
    }

    /// <summary>The toggle: up to enhanced from the original, back to the original otherwise.</summary>
    public static GameSettings Toggled(GameSettings s) => s.Display.InterfaceLook == Original
        ? ToEnhanced(s)
        : ToOriginal(s);

    /// <summary>What one key, or one menu row, moves the look by.</summary>
    public static GameSettings Stepped(GameSettings s, int step) => s.Display.InterfaceLook switch
    {
        Original => ToEnhanced(s),
        Enhanced => ToOriginal(s),
        _ => step > 0 ? ToEnhanced(s) : ToOriginal(s),
    };

    /// <summary>
    /// Any look that is not original or custom, unknown ones included, shows as "Enhanced".
    /// </summary>
    public static string Name(string look) => look switch
    {
        Original => "Original",
        Custom => "Custom (original, changed)",
        _ => "Enhanced",
    };

    /// <summary>
    /// The roomier choices that are still known.  A misspelled or retired one
    /// is left out and reported.
    /// </summary>
    internal static IReadOnlyDictionary<string, string> ValidatedChoices(
        IReadOnlyDictionary<string, string>? kept, List<string> problems)
    {
        Dictionary<string, string> valid = [];
        foreach (KeyValuePair<string, string> kv in kept ?? new Dictionary<string, string>())
        {
            // Both an unknown part name and an unknown choice are left out.
            if (Parts.FirstOrDefault(p => p.Name == kv.Key) is { } part && part.Choices.Contains(kv.Value))
            {
                valid[kv.Key] = kv.Value;
            }
            else
            {
                problems.Add($"enhanced look '{kv.Key}': '{kv.Value}' is not known: left out");
            }
        }
        return valid;
    }

    private static GameSettings WithLook(GameSettings s, string look, IReadOnlyDictionary<string, string> kept) =>
        s with { Display = s.Display with { InterfaceLook = look, EnhancedLook = kept } };
}
