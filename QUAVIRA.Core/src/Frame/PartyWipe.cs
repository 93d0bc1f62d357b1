using System.Linq;
using QUAVIRA.Core.Creatures;

namespace QUAVIRA.Core.Frame;

/// <summary>The total party kill countdown: once the local player is down, <see cref="GraveTime"/>
/// counts down on the frame clock and the game is over when it runs out.</summary>
public sealed class PartyWipe
{
    public const int GraveyardState = 18;

    public const int WarningText = 5114;

    public bool Over { get; set; }

    public int GraveTime { get; set; } = StartMs;

    public const int StartMs = 5000;
    private const short Alive = 1;

    /// <returns>True on the frame the clock runs out; <see cref="Over"/> is raised at once.</returns>
    public bool Check(System.Collections.Generic.IEnumerable<(int Slot, short DeathState)> members, int localPlayer, int frameMs)
    {
        // The countdown holds, without resetting, while the local player's entry has a DeathState
        // below 1.
        if (Over || members.Any(m => m.Slot == localPlayer && m.DeathState < Alive))
            return false;
        // From 5000 with 50 ms frames, the 100th frame finds 50 left and ends the game.
        if (GraveTime > frameMs)
        {
            GraveTime -= frameMs;
            return false;
        }
        Over = true;
        return true;
    }
}
