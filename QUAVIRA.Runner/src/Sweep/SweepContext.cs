using QUAVIRA.Content;
using QUAVIRA.Content.Saves;
using QUAVIRA.Core;
using QUAVIRA.Core.Composition;
using QUAVIRA.Core.Fight;
using QUAVIRA.Core.Screens;
using QUAVIRA.HostApi;
using QUAVIRA.Runner.Assets;
using QUAVIRA.Runner.Replay;
using QUAVIRA.Runner.Walk;

namespace QUAVIRA.Runner.Sweep;

/// <summary>What a sweep needs from the host: the game files, one save's bytes, and — when the host has one — a second save's party
/// replicated four times, which an arena builds into the fight and which a hub screen gives to the bank, the guild and the inns.</summary>
internal sealed class SweepContext(IGameFiles files, byte[] saveBytes, byte[]? roster, SweepLog log, Func<string, string, bool> reached)
{
	public const uint FrameMs = 33;

	/// <summary>
	/// Names already reported, so a missing file is reported once for the whole sweep, not once per
	/// unit.
	/// </summary>
	private readonly HashSet<string> _standIns = [];
	public IGameFiles Files { get; } = files;

	/// <summary>The replicated roster, or null when the host gave the sweep a save whose own members walk.</summary>
	public byte[]? Roster { get; } = roster;
	public Vec3? Ground { get; set; }

	/// <summary>The save's own module, party and mission runtime.</summary>
	public SaveGame Base { get; } = SaveGameReader.Parse(saveBytes);

	/// <summary>The record every check writes to.</summary>
	public SweepLog Log { get; } = log;

	/// <summary>Runs one unit of the sweep inside a boundary of its own, so one faulting unit is named in the record and the next
	/// one is still walked, and reports what the unit read as nothing because there is no archive for it.</summary>
	public bool Guard(string area, string item, Action body)
	{
		bool ok = true;
		try
		{
			body();
			// Logged only when the body ran to its end, so a unit never gets both "ok" and
			// "EXCEPTION".
			Log.Add(area, item, "ok", "");
		}
		catch (Exception ex) when (ex is not OutOfMemoryException)
		{
			Log.Add(area, item, "EXCEPTION", Describe(ex));
			ok = false;
		}
		// Runs on success and on fault alike, so a file missed before a fault is still reported.
		ReportStandIns(area, item);
		return ok;
	}

	/// <summary>Every game file read on this stretch that handed back nothing, once each, as a stand-in the install is missing.</summary>
	public void ReportStandIns(string area, string item)
	{
		// HashSet.Add returns false for a name already held, so only new names pass.
		foreach (string path in StandInCount.Names(reached).Where(_standIns.Add))
			Log.Add(area, item, "STANDIN", path);
	}

	/// <summary>Name, message and the start of the stack, in one line.</summary>
	public static string Describe(Exception e)
	{
		// Only one level of reflection or aggregate wrapping is taken off, to show the fault that
		// was actually thrown.
		Exception inner = (e is System.Reflection.TargetInvocationException or AggregateException) && e.InnerException != null
			? e.InnerException : e;
		var frames = (inner.StackTrace ?? "").Split('\n').Select(l => l.Trim().Replace("   at ", ""))
			.Take(4).Select(Short);
		return $"{inner.GetType().Name}: {inner.Message} @ {string.Join(" < ", frames)}";
	}

	/// <summary>
	/// Cuts the " in file:line" tail and the project's namespace prefixes to keep the line short.
	/// </summary>
	private static string Short(string frame) =>
		frame.Split(" in ")[0].Replace("QUAVIRA.Core.", "").Replace("QUAVIRA.Runner.", "").Replace("QUAVIRA.Content.", "");

	/// <summary>A spoke's segment, when the install has one (a few levels ship without one and start from the module alone).</summary>
	public LevelSegment? SegmentOf(int spoke) =>
		Files.Exists(NewGameWorld.SegmentFile(spoke))
			? SegmentReader.Parse(Files.Read(NewGameWorld.SegmentFile(spoke))) : null;

	/// <summary>A spoke's walk start, its members taken as from town, in a game neither restored from nor saved over.</summary>
	public WalkStart Start(int spoke)
	{
		// The with copy leaves Base unchanged, so every spoke starts from the same parsed save.
		var start = LevelLoader.Load(Base with { Spoke = spoke, Segment = SegmentOf(spoke) }, Files);
		return start with
		{
			Game = start.Game with
			{
				Members = [.. start.Game.Members.Select(m => m.FromTown())],
				RestoredFromSave = false,
			},
		};
	}
}
