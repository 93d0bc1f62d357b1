namespace QUAVIRA.Host.Common.Shots;

/// <summary>
/// How an automated screenshot compared with the one already kept for it.
/// </summary>
internal enum ShotStatus
{
    /// <summary>Nothing kept for it.</summary>
    New,

    /// <summary>The same as the kept one.</summary>
    Same,

    /// <summary>Different in some pixels.</summary>
    Changed,

    /// <summary>Worse than the kept one.</summary>
    Worse,
}
