using System.Collections.Generic;
using System.Linq;

namespace QUAVIRA.Core.Encounters;

/// <summary>
/// The active area encounters: twenty summoning slots, the running cadence, the tracked record,
/// and the laid-off cell.
/// </summary>
public sealed class EncounterState
{
    public const int Slots = 20;

    /// <summary>
    /// The creature slot each of the twenty fights occupies, -1 when none has yet.
    /// </summary>
    public short[] Creature { get; } = Enumerable.Repeat((short)-1, Slots).ToArray();

    public List<string> Tracked { get; } = new();
    public int Time;
    /// <summary>
    /// Fauna's cell walk uses this as the cell after the 26 ordered ones, so it must be a valid
    /// index into the summoning grid's marks.
    /// </summary>
    public int Off;
    public int PurgeIndex;

    /// <summary>
    /// The starting cadence: a round every ten seconds, a place within 6144 units, and a first
    /// roll four minutes out.
    /// </summary>
    public int Interval = 10000;

    public int Distance = 6144;
    public int NextRoll = 240000;

    public int SpawnFrequency = 1;
}

/// <summary>
/// Everything one fly's encounter check reads off the frame.
/// </summary>
public readonly record struct EncounterFrame(
    int FrameMs,
    int Spoke,
    bool RulesHere,
    bool MultiPlayer,
    int NpcStopTime,
    bool SpokeSixOpen);
