namespace QUAVIRA.Core.Frame;

/// <summary>Whether this install holds authority over the shared game state: always in single
/// player, and as the controller in multiplayer.</summary>
public readonly record struct NetRole
{
    public NetRole(bool MultiPlayer, bool Controller)
    {
        this.MultiPlayer = MultiPlayer;
        this.Controller = Controller;
    }

    public bool MultiPlayer { get; init; }
    public bool Controller { get; init; }

    /// <summary>
    /// Single player always has authority, whatever Controller holds.
    /// </summary>
    public bool Authority => !MultiPlayer || Controller;

    /// <summary>
    /// Only the install with authority advances the world clock.
    /// </summary>
    public bool KeepsTime => Authority;

    public void Deconstruct(out bool MultiPlayer, out bool Controller)
    {
        MultiPlayer = this.MultiPlayer;
        Controller = this.Controller;
    }
}
