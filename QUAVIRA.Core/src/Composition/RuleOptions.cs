using QUAVIRA.Core.PartyMovement;

namespace QUAVIRA.Core.Composition;

/// <summary>
/// The settings menu's values, carried to where the session reads them:
/// the spawner's rate, the difficulty, safe mode, the view distance, the
/// phase clock and the mouse options.
/// </summary>
public sealed record RuleOptions(
    int SpawnFrequency,
    int Difficulty,
    int SafeMode,
    int ViewDistance,
    int PhaseClock,
    MouseOptions Mouse)
{
    /// <summary>
    /// Whether the arrow keys move the party.
    /// </summary>
    public required bool MoveArrows { get; init; }

    /// <summary>
    /// The slider's top, that the menu writes.
    /// </summary>
    public const int SliderMost = 100;

    /// <summary>
    /// The view distance's bottom and top, in tiles.
    /// </summary>
    public const int NearestView = 8;

    /// <summary>
    /// ViewDistanceOf reaches this at slider 100: 100 × 0.01 × 8 + 8 = 16.
    /// </summary>
    public const int FarthestView = 16;

    /// <summary>
    /// The fastest stop, that the speed writes.
    /// </summary>
    public const int SpeedMost = 10;

    /// <summary>
    /// The stops of the clock: <see cref="SlowestPhase"/> the slowest, 1000 the fastest.
    /// </summary>
    public const int SlowestPhase = 100;

    /// <summary>
    /// PhaseClockOf reaches this at speed 10: 10 × 0.1 × 900 + 100 = 1000.
    /// </summary>
    public const int FastestPhase = 1000;

    /// <summary>
    /// The scalings between slider positions and the values they stand for.
    /// </summary>
    private const double Percent = 0.01;

    private const double SpeedStep = 0.1;

    /// <summary>
    /// The gap between the clock's stops; speed 5 gives 5 × 0.1 × 900 + 100 = 550.
    /// </summary>
    private const double PhaseSpan = 900;

    /// <summary>
    /// SliderOf inverts ViewDistanceOf: 12 tiles give (12 − 8) × 0.125 × 100 = 50, and 50 gives
    /// back 12. Casts truncate, so slider 60 also gives 12.
    /// </summary>
    private const double SliderStep = 0.125;   // a stop is 12.5 of the hundred

    /// <summary>The view slider's position for a view distance in tiles.</summary>
    public static int SliderOf(int tiles) => (int)((tiles - NearestView) * SliderStep * SliderMost);

    /// <summary>
    /// SliderOf never yields a position below 0 for a distance from NearestView up, so -1 stands
    /// apart from every real position.
    /// </summary>
    public int ViewSlider { get; init; } = -1;

    /// <summary>The number of safe mode choices the menu offers.</summary>
    public const int SafeModeChoices = 4;

    /// <summary>The view distance, in tiles, for a slider position, kept within its bounds.</summary>
    public static int ViewDistanceOf(int slider) =>
        int.Clamp((int)(slider * Percent * NearestView) + NearestView, NearestView, FarthestView);

    /// <summary>
    /// The clock's value for a speed position, kept within the clock's stops.
    /// </summary>
    public static int PhaseClockOf(int slider) =>
        int.Clamp((int)(slider * SpeedStep * PhaseSpan) + SlowestPhase, SlowestPhase, FastestPhase);

    /// <summary>
    /// The safe mode for a menu choice: the choices run in reverse of the mode's values.
    /// </summary>
    public static int SafeModeOf(int choice) => (SafeModeChoices - 1) - choice;
}
