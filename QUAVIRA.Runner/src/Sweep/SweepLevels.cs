using QUAVIRA.Content.Saves;
using QUAVIRA.Core.Screens;
using QUAVIRA.HostApi;
using QUAVIRA.Runner.Walk;

namespace QUAVIRA.Runner.Sweep;

/// <summary>Builds every entry of every spoke from the base save, idles and walks it a while, and reports what the town asked and
/// the faults its NPCs raised.</summary>
internal static class SweepLevels
{
	private const int Spokes = 13;
	private const int IdleFrames = 90;
	private const int WalkFrames = 150;

	/// <summary>The entries walked per spoke: three on the first, two on the fourth, one elsewhere.</summary>
	private static int[] EntriesOf(int spoke) => spoke switch
	{
		0 => [0, 1, 2],
		3 => [0, 1],
		_ => [0],
	};

	/// <summary>
	/// Thirteen spokes with three entries on spoke 0, two on spoke 3 and one on each other give 16
	/// levels.
	/// </summary>
	public static IEnumerable<(int Spoke, int Entry)> Entries() =>
		Enumerable.Range(0, Spokes).SelectMany(spoke => EntriesOf(spoke).Select(entry => (spoke, entry)));

	/// <summary>Boundary per level: one faulting level is named in the record and the sweep goes on to the rest.</summary>
	public static void Run(SweepContext sweep)
	{
		foreach (var (spoke, entry) in Entries())
		{
			string item = $"level {spoke} entry {entry}";
			sweep.Guard("level", item, () => Visit(sweep, spoke, entry));
			// Run after each level, faulted or not, so one level's world is let go before the next
			// is built.
			GC.Collect();
		}
	}

	private static void Visit(SweepContext sweep, int spoke, int entry)
	{
		var start = sweep.Start(spoke);
		var place = TownGates.Place(spoke, entry, new EntryPlace(0, 0, 0, 0));
		var world = new WalkGame(start, place, null);
		if (world.TownAsked.Count > 0)
			sweep.Log.Add("level", $"level {spoke} entry {entry}", "NOTE", string.Join("; ", world.TownAsked));
		uint n = 0;
		for (int f = 0; f < IdleFrames; f++)
			world.Frame(new FrameInput(n++, 33, 0, 0, 0, -1));
		for (int f = 0; f < WalkFrames; f++)
			world.Frame(new FrameInput(n++, 33,
				(ushort)(WalkButtons.Run | (f % 40 < 8 ? WalkButtons.Forward : WalkButtons.None)), 0, 0, -1));
		// Read once after all frames, so every fault the NPCs raised during the idle and walk is
		// listed.
		foreach ((int type, string reason) in world.World.Npcs.Faults)
			sweep.Log.Add("level", $"level {spoke} entry {entry}", "FAULT", $"npc {type}: {reason}");
	}
}
