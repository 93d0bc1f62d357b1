using QUAVIRA.Core.PartyMovement;

namespace QUAVIRA.Runner.Menus;

/// <summary>
/// The Mouse submenu's choices.
/// </summary>
public sealed record MouseSettings
{
    /// <summary>
    /// How many held buttons switch between steering and looking.
    /// </summary>
    public const int LookButtons = 3;

    /// <summary>
    /// The held button that switches between steering and looking.
    /// </summary>
    public int LookButton { get; init; }

    /// <summary>
    /// The cursor distance from the screen centre that steers nothing: 0 or 4.
    /// </summary>
    public int DeadZone { get; init; }

    /// <summary>
    /// Whether left and right steps follow the mouse too.
    /// </summary>
    public bool SidewaysSteps { get; init; }

    /// <summary>
    /// Whether the mouse's up and down walk too.
    /// </summary>
    public bool UpDownWalks { get; init; }

    /// <summary>
    /// The mouse look speed, a factor from 0.25 to 3.
    /// </summary>
    public float Sensitivity { get; init; } = 1f;

    /// <summary>
    /// Whether looking up and down is inverted.
    /// </summary>
    public bool InvertUpDown { get; init; }

    /// <summary>
    /// The cursor distances from the screen centre that steer nothing.
    /// </summary>
    public static IReadOnlyList<int> DeadZones { get; } = [0, 4];

    /// <summary>
    /// The mouse rule options these choices make.
    /// </summary>
    /// <returns>The options.</returns>
    public MouseOptions Options()
    {
        // The arguments are positional and mostly ints, so a change in the parameter order of
        // MouseOptions would swap their meanings without a compile error. The bools become 1 or 0.
        // The 2, 0 and 2f are fixed here and can't be set from the menu.
        return new MouseOptions(
            SidewaysSteps ? 1 : 0,
            UpDownWalks ? 1 : 0,
            LookButton,
            2,
            0,
            2f,
            DeadZone,
            Sensitivity,
            InvertUpDown);
    }

    /// <summary>
    /// This choice with problems replaced by default values.
    /// </summary>
    /// <param name="problems">The problems found.</param>
    /// <returns>The usable choice.</returns>
    internal MouseSettings Validated(List<string> problems)
    {
        // LookButton must be 0 to LookButtons - 1, which is 0 to 2. A dead zone of 5 becomes 0. A
        // NaN sensitivity fails the range test and becomes 1. The fallbacks 0 and 1f are written
        // out here, so they must be kept in step with the property defaults. The bools pass
        // through unchanged.
        MouseSettings result = this with
        {
            LookButton = GameSettings.Within(LookButton, 0, LookButtons - 1, 0, "mouse look button", problems),
            DeadZone = DeadZones.Contains(DeadZone)
                ? DeadZone
                : GameSettings.Replaced(problems, $"mouse dead zone {DeadZone} is not 0 or 4: 0 is used", 0),
            Sensitivity = Sensitivity is >= 0.25f and <= 3f
                ? Sensitivity
                : GameSettings.Replaced(problems, $"mouse sensitivity {Sensitivity} is not in 0.25 to 3: 1 is used", 1f)
        };
        return result;
    }
}
