namespace QUAVIRA.Core.Frame;

/// <summary>
/// The simulation chains a frame runs.
/// </summary>
public interface ISimulationChains
{
    void PartyFollow();
    void Steer(int member);
    void CreatureTurn(int creature, int ticks);
    void MemberTurn(int member, int ticks);
    /// <summary>
    /// Takes the frame length in milliseconds, not a tick count like the turn calls.
    /// </summary>
    void NpcTimers(int frameMs);
    Vec3 View(FrameView view);
}
