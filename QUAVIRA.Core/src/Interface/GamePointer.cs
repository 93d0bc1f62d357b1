namespace QUAVIRA.Core.Interface;

/// <summary>
/// The mouse pointers of the game.
/// </summary>
public enum GamePointer
{
    /// <summary>
    /// Hourglass is 0 and so the default pointer.
    /// </summary>
    Hourglass,
    Point,
    Fight,
    Sorcery,
    Use,
    Drag,
    Thief,
    Talk,
    Give,
    Item,
    Target,
    BlueTarget,
    NoTarget,
    NoBlueTarget,
    Look,
    Walk,
    Wing,
    Breath,
    Gaze,
    Vampire,
    Hide,
    Curse,
    Fly,
}
