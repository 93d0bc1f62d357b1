namespace QUAVIRA.Runner.Playthrough;

/// <summary>A playthrough that stopped at a step</summary>
public sealed class PlaythroughBreak : Exception
{
    /// <summary>A stop at <paramref name="step"/>, saying what failed there.</summary>
    public PlaythroughBreak(string step, string message) : base(message) => Step = step;

    /// <summary>
    /// The name of the step at which the playthrough stopped.
    /// </summary>
    public string Step { get; }
}
