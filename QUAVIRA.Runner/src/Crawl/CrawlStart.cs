using QUAVIRA.Runner.Assets;
using QUAVIRA.Runner.Replay;

namespace QUAVIRA.Runner.Crawl;

/// <summary>
/// The crawls from the command line: <c>--crawl FILE --building NAME</c> writes the crawl script of
/// <see cref="BuildingCrawl.ScriptFor"/> to FILE, from the save <c>--save FILE</c> or else the roster;
/// <c>--building Playthrough</c> writes the playthrough's (seed <c>--seed N</c>, its original read from a
/// played <c>--session DIR</c> with the save) and prints the playthrough's own lines.
/// </summary>
public static class CrawlStart
{
	/// <summary>0 when the script is written; 2, with the crawl's own message, for a building it has no crawl
	/// for or neither a roster nor a save.</summary>
	public static int Run(IGameFiles files, byte[]? roster, Func<string, string?> option)
	{
		string building = option("--building") ?? throw new ArgumentException("--building NAME is required");
		byte[]? save = option("--save") is { } path ? File.ReadAllBytes(path) : null;
		IReadOnlyList<string> script;
		if (building == "Playthrough")
		{
			var written = PlaythroughCrawl.Write(files, uint.TryParse(option("--seed"), out uint seed) ? seed : 1u,
				Original(files, save, option("--session")));
			script = written.Script;
			foreach (string line in written.Crawl)
				Console.WriteLine(line);
		}
		else
		{
			try
			{
				script = BuildingCrawl.ScriptFor(files, building, roster, save);
			}
			catch (ArgumentException e)
			{
				Console.Error.WriteLine(e.Message);
				return 2;
			}
		}
		File.WriteAllLines(option("--crawl")!, script);
		return 0;
	}

	/// <summary>The recorded original run of a played session folder, read as <c>SessionFrame</c> reads it; none
	/// without the folder or the save.</summary>
	private static PlaythroughOriginal? Original(IGameFiles files, byte[]? save, string? session)
	{
		if (session is null || save is null)
			return null;
		bool Has(string name) => File.Exists(Path.Combine(session, name));
		string[] Lines(string name) => File.ReadAllLines(Path.Combine(session, name));
		return PlaythroughOriginal.Read(files, save, Lines(RecordedSession.TraceFileIn(Has)),
			RecordedScreens.Load(name => Has(name) ? Lines(name) : null));
	}
}
