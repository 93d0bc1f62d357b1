namespace QUAVIRA.Core.Screens;

/// <summary>The system menu's three choices: Quit 20, Save 50, Options 52.</summary>
public static class SystemOptions
{
    public const int Quit = 20;
    public const int Save = 50;
    public const int Options = 52;

    /// <summary>Go off to the screen matching the chosen value.</summary>
    public static void Run(int value, string quitQuestion, ISystemOptionSeams seams)
    {
        // Any other value does nothing.
        switch (value)
        {
            case Save:
                // After saving from the menu, the save result is not used.
                seams.SaveScreen(_ => { });
                break;
            case Options:
                seams.OptionsScreen();
                break;
            case Quit:
                // Quit goes through the save screen first; a result of 0 leaves without asking the
                // question.
                seams.SaveScreen(result =>
                {
                    // Result 0 leaves at once; otherwise the quit question is asked
                    // and a yes leaves.
                    if (result == 0) seams.LeaveGame();
                    else seams.Ask(quitQuestion, yes =>
                    {
                        if (yes != 0) seams.LeaveGame();
                    });
                });
                break;
        }
    }
}
