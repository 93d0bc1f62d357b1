namespace QUAVIRA.Runner.Menus;

/// <summary>What the front screen reports as chosen on a turn.</summary>
public enum FrontChoice
{
    None,
    Start,
    Intro,
    Quit,
}
