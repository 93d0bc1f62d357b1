using QUAVIRA.HostApi;
using QUAVIRA.Runner.Flow;
using QUAVIRA.Runner.Menus;
using QUAVIRA.Runner.Movies;
using QUAVIRA.Runner.Screens;
using QUAVIRA.Runner.Walk;

namespace QUAVIRA.Runner.Playthrough;

/// <summary>The screen and the parts behind it, as they are at the moment</summary>
public sealed class PlaythroughView
{
    /// <summary>
    /// Every property except Screen is read off the flow each time it is asked for. The view
    /// therefore follows the flow's present stage and holds no copy of its own.
    /// </summary>
    ProgramFlow flow;
    public PlaythroughView(ProgramFlow flow) => this.flow = flow;
    /// <summary>The screen as it was last shown</summary>
    public ScreenFrame Screen { get; set; }
    /// <summary>The front menu, whenever it is the thing showing</summary>
    public FrontScreen? Front => flow.Stage == ProgramStage.Front ? flow.Front : null;
    /// <summary>The new game screens, whenever those are showing</summary>
    public NewGame? NewGame => flow.NewGame;
    /// <summary>The walk around a town, whenever that is showing</summary>
    public WalkGame? Walk => flow.Walk;
    /// <summary>The load screen, whenever that is showing</summary>
    public MenuLoadScreen? Load => flow.Load;
    /// <summary>The town screen, whenever that is showing</summary>
    public TownGame? Town => flow.Town;
}
