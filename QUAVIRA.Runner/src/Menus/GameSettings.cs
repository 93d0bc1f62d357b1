/*
 * Holds the game's settings as immutable records, one section per property, each starting at its
 * own defaults. Validated hands one shared problem list to every section's own Validated, and each
 * section swaps any impossible value for a default while adding a line that says what it replaced.
 * The result then goes through InterfaceLooks.Settle. The static helpers at the end are what the
 * sections use to do the swapping.
 */
namespace QUAVIRA.Runner.Menus;

/// <summary>The settings of the game, section by section</summary>
public sealed record GameSettings
{
    public DisplaySettings Display { get; init; } = new();
    public CameraSettings Camera { get; init; } = new();
    public MouseSettings Mouse { get; init; } = new();
    public KeySettings Keys { get; init; } = new();
    public GameplaySettings Gameplay { get; init; } = new();
    public SoundSettings Sound { get; init; } = new();
    public PathSettings Paths { get; init; } = new();
    public InterfaceSettings Interface { get; init; } = new();
    public GraphicsSettings Graphics { get; init; } = new();
    /// <summary>Whatever is impossible is replaced with a default; the problems say what was replaced</summary>
    public GameSettings Validated(out IReadOnlyList<string> problems)
    {
        var p = new List<string>();
        var s = this with { Display = Display.Validated(p), Camera = Camera.Validated(p), Mouse = Mouse.Validated(p), Keys = Keys.Validated(p), Gameplay = Gameplay.Validated(p), Sound = Sound.Validated(p) };
        // Paths, Interface and Graphics fall back to fresh defaults when null, and no problem is
        // recorded for that.
        s = s with { Paths = (Paths ?? new()).Validated(p) };
        s = s with { Interface = (Interface ?? new()).Validated(p) };
        s = s with { Graphics = (Graphics ?? new()).Validated(p) };
        // The messages come in the order the sections were validated.
        problems = p;
        return InterfaceLooks.Settle(s);
    }
    /// <summary>The settings with the interface look toggled</summary>
    public GameSettings LookToggled() => InterfaceLooks.Toggled(this);
    /// <summary>The name of the present interface look</summary>
    public string LookName() => InterfaceLooks.Name(Display.InterfaceLook);
    /// <summary>The defaults</summary>
    public GameSettings() { }
    /// <summary>For a scripted run: mouse sensitivity 1 and up-down not inverted</summary>
    public GameSettings ForScriptedRun() => this with { Mouse = Mouse with { Sensitivity = 1, InvertUpDown = false } };
    /// <summary>These settings as the game's rule options</summary>
    public QUAVIRA.Core.Composition.RuleOptions Rules() => new(Gameplay.Encounters, Gameplay.Difficulty, QUAVIRA.Core.Composition.RuleOptions.SafeModeOf(Gameplay.SafeMode), QUAVIRA.Core.Composition.RuleOptions.ViewDistanceOf(Gameplay.ViewDistance), QUAVIRA.Core.Composition.RuleOptions.PhaseClockOf(Gameplay.FightSpeed), Mouse.Options()) { MoveArrows = Gameplay.MoveArrows, ViewSlider = Gameplay.ViewDistance };
    /// <summary>
    /// Both bounds are inclusive, so value 7 with least 0, most 5 and fallback 3 records "name 7 is
    /// not in 0 to 5: 3 is used" and returns 3.
    /// </summary>
    internal static int Within(int value, int least, int most, int fallback, string name, List<string> problems) => value >= least && value <= most ? value : Replaced(problems, $"{name} {value} is not in {least} to {most}: {fallback} is used", fallback);
    /// <summary>
    /// Records the message before returning the fallback, so it can stand inside an expression in
    /// place of the bad value.
    /// </summary>
    internal static T Replaced<T>(List<string> problems, string text, T fallback) { problems.Add(text); return fallback; }
    /// <summary>
    /// The match ignores case and returns the choice as it is spelled in the list, so "Overhead"
    /// comes back as "overhead".
    /// </summary>
    internal static string OneOf(string value, IReadOnlyList<string> choices, string fallback, string name, List<string> problems) => choices.FirstOrDefault(c => string.Equals(c, value, StringComparison.OrdinalIgnoreCase)) ?? Replaced(problems, $"{name} '{value}' is not one of {string.Join(", ", choices)}: '{fallback}' is used", fallback);
}
