using QUAVIRA.Runner.Assets;

namespace QUAVIRA.Runner.Sweep;

public static class SweepRun
{
	/// <summary>
	/// Every sweep, in its running order: the area names the sweep accepts are these same
	/// lower-case heads.
	/// </summary>
	public static IReadOnlyList<string> Areas { get; } =
	[
		"level", "npc", "spell", "item", "creature", "building", "script",
	];

	/// <summary>
	/// Run the sweeps the areas name, in the given order, then settle and report the stand-ins.
	/// Returns the CSV report and the rendered summary.
	/// </summary>
	public static (string Csv, string Summary) Run(
		IGameFiles files, byte[] save, byte[] roster, IReadOnlyList<string> areas, Func<string, string, bool> reached, Action settle, Action<string> echo)
	{
		var log = new SweepLog(echo);
		var sweep = new SweepContext(files, save, roster, log, reached);
		foreach (string area in areas)
		{
			// Names must match exactly, lower case included. An unknown name gets a NOTE row and
			// the remaining areas still run.
			Action<SweepContext>? run = area switch
			{
				"level" => SweepLevels.Run,
				"npc" => SweepNpcs.Run,
				"spell" => SweepSpells.Run,
				"item" => SweepItems.Run,
				"creature" => SweepCreatures.Run,
				"building" => SweepBuildings.Run,
				"script" => SweepScripts.Run,
				_ => null,
			};
			if (run is null)
			{
				log.Add(area, "-", "NOTE", "no such area");
				continue;
			}
			run(sweep);
		}
		// Settling comes before the end report, so the report covers what the listener reached
		// during settling too.
		settle();
		// The end report: stand-ins reached anywhere during the run.
		sweep.ReportStandIns("end", "the settled listener");
		return (log.ToCsv(), log.Summary());
	}
}
