namespace QUAVIRA.Launcher;

/// <summary>
/// Whether to show the launcher, and why.
/// </summary>
public static class LauncherPlan
{
    /// <summary>Why the launcher is going to be shown, or <c>null</c> to start the game straight away.</summary>
    public static LauncherReason? Reason(
        bool noLauncher,
        bool setupAsked,
        bool shiftHeld,
        bool gameFolderHoldsGame,
        bool settingsFileExisted)
    {
        // The order sets precedence: refusing the launcher beats asking for it, and asking beats
        // the not-found and first-run checks.
        if (noLauncher)
        {
            return null;
        }

        if (setupAsked || shiftHeld)
        {
            return LauncherReason.Asked;
        }

        if (gameFolderHoldsGame is false)
        {
            return LauncherReason.GameNotFound;
        }

        if (settingsFileExisted is false)
        {
            return LauncherReason.FirstRun;
        }

        return null;
    }
}
