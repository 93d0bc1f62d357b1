namespace QUAVIRA.Game;

/// <summary>
/// The game failed on its own thread; the game's exception is the inner one.
/// </summary>
public sealed class GameThreadException : Exception
{
    public GameThreadException(Exception inner)
        : base($"the game failed: {inner.GetType().Name}: {inner.Message}", inner)
    {
    }
}
