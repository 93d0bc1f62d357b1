using QUAVIRA.Runner.Assets;

namespace QUAVIRA.Runner.Sweep;

/// <summary>The sweep from the command line: the areas <c>--sweep-areas LIST</c> names (every one of
/// <see cref="SweepRun.Areas"/> when none), over the save <c>--save FILE</c>, with a listener of the runtime's
/// method events as the view of what the run called. The rows are echoed, the CSV written to
/// <c>--sweep-csv FILE</c> and the summary printed.</summary>
public static class SweepStart
{
	public static int Run(IGameFiles files, byte[]? roster, Func<string, string?> option)
	{
		byte[] save = File.ReadAllBytes(option("--save") ?? throw new ArgumentException("--save FILE is required"));
		string[] areas = option("--sweep-areas")?.Split(',', StringSplitOptions.RemoveEmptyEntries) ?? [.. SweepRun.Areas];
		using var called = new MethodsCalled();
		var (csv, summary) = SweepRun.Run(files, save, roster, areas, called.Reached, called.Settle, Console.WriteLine);
		if (option("--sweep-csv") is { } file)
			File.WriteAllText(file, csv);
		Console.WriteLine(summary);
		return 0;
	}
}
