namespace QUAVIRA.Runner.Flow;

/// <summary>Which screen the program is on.</summary>
public enum ProgramStage
{
    /// <summary>The front screen: no game is played.</summary>
    Front,
    /// <summary>A new game's screens.</summary>
    NewGame,
    /// <summary>The load screen.</summary>
    Load,
    /// <summary>A walk.</summary>
    Walk,
    /// <summary>The program has quit.</summary>
    Done,
}
