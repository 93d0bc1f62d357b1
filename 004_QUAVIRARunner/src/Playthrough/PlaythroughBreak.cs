namespace QUAVIRA.Runner.Playthrough;

/// <summary>A playthrough that stopped at a step</summary>
public sealed class PlaythroughBreak : Exception
{
    /// <summary>
    /// The name of the step at which the playthrough stopped.
    /// </summary>
    public string Step { get; }
}
