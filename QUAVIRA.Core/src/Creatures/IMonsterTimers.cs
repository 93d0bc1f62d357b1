using QUAVIRA.Core.Physics;

namespace QUAVIRA.Core.Creatures;

/// <summary>What MonsterStuff110 reads and writes each turn: the two clocks manager_task and the
/// contact query run just before it — CrushTimer is the crush commit's countdown the left-behind ladder
/// reads, FletchTimer the inventory quiver's. Exists so <see cref="IMemberTurnSeams"/> stays the module
/// interface its folded/left-behind classification assumes.</summary>
public interface IMonsterTimers
{
   /// <summary>
   /// Both clocks are read and written every turn. CrushTimer counts down the crush commit and
   /// FletchTimer the quiver.
   /// </summary>
   int CrushTimer { get; set; }
   int FletchTimer { get; set; }
}
