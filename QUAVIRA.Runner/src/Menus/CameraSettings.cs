namespace QUAVIRA.Runner.Menus;

/// <summary>The camera: the view to start in, the debug views, and tactical picking</summary>
public sealed record CameraSettings
{
    public string StartView { get; init; } = "party";
    public bool DebugViews { get; init; }
    public bool TacticalPick { get; init; } = true;
    /// <summary>
    /// Only the start view can be wrong. A case-insensitive match is kept in the spelling from
    /// Views.
    /// </summary>
    internal CameraSettings Validated(List<string> problems) => this with { StartView = GameSettings.OneOf(StartView, Views, "party", "camera start view", problems) };
    public static IReadOnlyList<string> Views { get; } = new[] { "party", "overhead", "behind" };
}
