using QUAVIRA.Core.Screens;
using QUAVIRA.Runner.Walk;

namespace QUAVIRA.Runner.Sweep;

/// <summary>
/// Every area's trigger scripts fired (sweep_script): each trigger with parameters is fired by
/// forcing the state it watches, frames are run after the change, and every instruction the
/// trigger left undone is reported with its opcode and operands.
/// </summary>
internal static class SweepScripts
{
	private const int Frames = 25;

	/// <summary>
	/// Every spoke's first area, each level guarded so a fault in one level ends only that level's
	/// pass and prints a row.
	/// </summary>
	public static void Run(SweepContext sweep)
	{
		foreach ((int spoke, int areaIndex) in SweepLevels.Entries())
		{
			if (areaIndex != 0)
			{
				continue;
			}
			sweep.Guard("script", $"level {spoke}", () => Level(sweep, spoke));
			GC.Collect();
		}
	}

	/// <summary>
	/// A level's triggers, with an optional list of trigger indices to restrict the pass to.
	/// </summary>
	internal static void Level(SweepContext sweep, int spoke, IReadOnlyList<int>? only = null)
	{
		// The first trigger index to try. Index 0 is never fired, and after a throw this moves
		// past the trigger that threw.
		int sweeping = 1;
		int fired = 0;
		int triggers = 0;
		int skipped = 0;
		// Each pass builds a fresh game. The counters carry across passes, so the closing note
		// totals the whole level.
		while (true)
		{
		WalkGame game = new(
			sweep.Start(spoke),
			TownGates.Place(spoke, 0, default));
		var play = new SweepInput(game);
		play.Frames(10);
		QUAVIRA.Core.Composition.WalkEvents? events = game.World.Events;
		if (events is null)
		{
			// With no event data, the level ends here and the totals note is not written.
			sweep.Log.Add("script", $"level {spoke}", "NOTE", "the level has no event data");
			return;
		}
		QUAVIRA.Core.Events.EventTrigger[] triggersAll = events.World.Triggers;
		// Counts every trigger but index 0, skipped ones included, so fired plus skipped can be
		// less than this.
		triggers = triggersAll.Length - 1;
		bool done = false;
		for (int index = sweeping; index < triggersAll.Length && !done; index++)
		{
			QUAVIRA.Core.Events.EventTrigger trigger = triggersAll[index];
			if (only is not null && !only.Contains(index))
			{
				continue;
			}
			// A trigger with no code, or whose data is all zero, cannot fire; the latter count
			// as skipped.
			if (trigger.Code == 0 || trigger.Data.All(d => d == 0))
			{
				// Triggers with code 0 are passed over without being counted as skipped.
				skipped += trigger.Code != 0 ? 1 : 0;
				continue;
			}
			// Only NotDone entries added after this point belong to this trigger.
			int undone = events.NotDone.Count;
			try
			{
				// The value the watched state is forced to: 0 for mode 2, 1 otherwise.
				byte on = (byte)(trigger.Mode == 2 ? 0 : 1);
				trigger.Armed = 0x3F;
				// LastSeen is the opposite of the forced value, so the state reads as changed. For
				// mode 2 the state is forced to 0 and LastSeen is 1.
				trigger.LastSeen = (byte)(1 - on); // the value that commits the change this sweep forces
				events.World.States[(int)trigger.WatchedState] = on;
				play.Frames(Frames);
				fired += 1;
			}
			catch (Exception thrown) when (thrown is not OutOfMemoryException)
			{
				// The fault row names the trigger's code, watched state, mode and first data.
				sweep.Log.Add("script", $"level {spoke} trigger {index}", "EXCEPTION",
					$"{SweepContext.Describe(thrown)} [code {trigger.Code} watches state {trigger.WatchedState} "
					+ $"mode {trigger.Mode} armed before: data {string.Join(',', trigger.Data.Take(6))}]");
				// Start over on a fresh game after the trigger that threw.
				sweeping = index + 1;
				done = true;
			}
			// This also runs after a throw, so a failing trigger's unfinished instructions are
			// still listed before the restart.
			foreach (var miss in events.NotDone.Skip(undone))
			{
				sweep.Log.Add("script", $"level {spoke} trigger {index}", "UNDONE", $"opcode {miss.Opcode} operands {string.Join(',', miss.Operands)}");
			}
		}
		if (!done)
		{
			break;
		}
		GC.Collect();
		}
		sweep.Log.Add("script", $"level {spoke}", "NOTE",
			$"{fired} of {triggers} triggers fired without a throw; {skipped} with no parameters skipped");
	}
}
