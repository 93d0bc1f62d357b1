namespace QUAVIRA.Runner.Menus;

/// <summary>A key the menus take; zero is no key.</summary>
public enum MenuKey
{
    Up = 1,
    Down,
    Left,
    Right,
    Enter,
    Back,
}
