using QUAVIRA.Content;
using QUAVIRA.Core.Fight;
using QUAVIRA.Core.Screens;
using QUAVIRA.HostApi;
using QUAVIRA.Runner.Replay;
using QUAVIRA.Runner.Screens;

namespace QUAVIRA.Runner.Sweep;

/// <summary>Clicks every element of every town building, two clicks deep, and reports what faults, what the building asked and
/// how many click paths changed the steered member's purse.</summary>
internal static class SweepBuildings
{
	/// <summary>
	/// Milliseconds handed to every town turn; this sweep keeps its own value rather than
	/// SweepContext.FrameMs.
	/// </summary>
	private const uint FrameMs = 45;
	private const int Towns = 3;

	/// <summary>How deep a path of clicks is followed, each one rebuilding the screen from the party's state as it was when it opened
	/// and clicking the next element on what stands there then.</summary>
	private const int Depth = 2;

	/// <summary>How many of a screen's elements each step of a path tries.</summary>
	private const int Widest = 14;

	private const int HoldTurns = 14;
	/// <summary>
	/// Written to both the steered member's gold and the charges of his first item; only the gold
	/// is read back as the purse.
	/// </summary>
	private const int Gold = 50000;

	/// <summary>The sword's item kind, put in the steered member's first free slot.</summary>
	private const int SwordKind = 24;

	/// <summary>The doors of the town: every shop, the guild, the healers, the bank and the inn.</summary>
	private static readonly IReadOnlyList<GameStage> Buildings =
		[GameStage.Tavern, GameStage.Armory, GameStage.PawnShop, GameStage.Armory, GameStage.MagicShop,
			GameStage.Temple, GameStage.Shipyard, GameStage.TownHall, GameStage.Inn, GameStage.Dojo];

	/// <summary>Runs the sweep against the save context the host built. With no roster it notes so and sweeps nothing.</summary>
	public static void Run(SweepContext sweep)
	{
		byte[]? roster = sweep.Roster;
		// With no roster there is nothing to build the hub from, so no town or building is opened
		// at all.
		if (roster == null)
		{
			sweep.Log.Add("building", "roster", "NOTE", "the host gave no roster: the buildings were not swept");
			return;
		}
		for (int town = 0; town < Towns; town++)
			foreach (GameStage stage in Buildings)
				sweep.Guard("building", $"town {town} {stage}", () => Visit(sweep, roster, town, stage));
	}

	private static void Visit(SweepContext sweep, byte[] roster, int town, GameStage stage)
	{
		var (first, frame) = Open(sweep, roster, town, stage);
		var elements = Elements(frame);
		sweep.Log.Add("building", $"town {town} {stage}", "NOTE",
			$"{elements.Count} elements on the first screen, picture set {frame.PictureSet}");
		int changed = 0, paths = 0;
		// With Depth 2 and Widest 14 a building yields at most 14 + 14 × 14 = 210 paths, and each
		// one is replayed on its own fresh screen.
		foreach (List<(int Command, int Argument)> path in Paths(sweep, roster, town, stage, [], frame, Depth))
		{
			paths++;
			// A fresh screen, its purse read as it opened, clicked to the path's end.
			var (ran, frame2) = Open(sweep, roster, town, stage);
			// Read after Open has already set the gold, so every path is measured against the same
			// starting purse.
			int purse = Purse(ran);
			try
			{
				foreach (var (command, argument) in path)
					frame2 = Press(ran, frame2, command, argument);
			}
			catch (Exception ex) when (ex is not OutOfMemoryException)
			{
				// A faulting element is exactly what the sweep is for: it is named with the path it ended, once, and the rest go on.
				sweep.Log.Add("building", $"town {town} {stage} click {string.Join(">", path.Select(p => $"{p.Command}:{p.Argument}"))}",
					"EXCEPTION", SweepContext.Describe(ex));
			}
			// Checked even when the path faulted, so a click that moved gold before the fault
			// still counts.
			if (Purse(ran) != purse)
				changed++;
			// Read per path, so the same question is noted once for every path that raised it.
			foreach (string phrase in ran.Asked)
				sweep.Log.Add("building", $"town {town} {stage}", "NOTE", "asked: " + phrase);
		}
		sweep.Log.Add("building", $"town {town} {stage}", "NOTE",
			$"{changed} of {paths} click paths changed the steered member's purse (a buy, a sell, a fee)");
	}

	/// <summary>Every path of clicks up to <paramref name="depth"/> long that starts with <paramref name="before"/>, each one
	/// replayed on a fresh screen to find what the next click can reach.</summary>
	private static List<List<(int Command, int Argument)>> Paths(SweepContext sweep, byte[] roster, int town,
		GameStage stage, List<(int Command, int Argument)> before, ScreenFrame frame, int depth)
	{
		var found = new List<List<(int Command, int Argument)>>();
		if (depth == 0)
			return found;
		foreach ((int command, int argument) in Elements(frame).Take(Widest))
		{
			// A copy, so sibling paths never share or grow one another's list.
			var path = new List<(int Command, int Argument)>(before) { (command, argument) };
			// Added before it is replayed, so a first click that faults is still a path that Visit
			// runs and logs.
			found.Add(path);
			ScreenFrame? next = null;
			try
			{
				// Clicks change the party and the screen, so the path is replayed from a newly
				// opened building rather than continued from a shared one.
				var (ran, start) = Open(sweep, roster, town, stage);
				ScreenFrame f = start;
				foreach ((int c2, int a2) in path)
					f = Press(ran, f, c2, a2);
				next = f;
			}
			catch (Exception ex) when (ex is not OutOfMemoryException) { }
			// A click that faulted ends the path there.
			if (next != null && depth > 1)
				found.AddRange(Paths(sweep, roster, town, stage, path, next.Value, depth - 1));
		}
		return found;
	}

	/// <summary>The commanded elements of a screen, each command and argument once.</summary>
	private static List<(int Command, int Argument)> Elements(ScreenFrame frame) => [.. frame.ElementSpan.ToArray()
		.Where(e => e.Command != 0).Select(e => (e.Command, e.Argument)).Distinct()];

	/// <summary>A town building opened from the hub with four members, the steered one given coin enough for everything on sale
	/// and a sword in his first free slot.</summary>
	private static (TownGame Town, ScreenFrame Frame) Open(SweepContext sweep, byte[] roster, int town, GameStage stage)
	{
		var run = TownGame.Open(sweep.Files, roster, _ => { }, 1);
		// A line read aloud waits on a timer, not a button.
		run.SpeechOff = true;
		run.HubWithMembers(4);
		run.OpenHub(town);
		var member = run.Party.Records[run.Party.Steered];
		member.Items[0].Charges = Gold;
		member.Gold = Gold;
		// Slot 0 is skipped even when empty; with no other free slot the member gets no sword.
		if (member.Items.FirstOrDefault(i => i.Id == 0 && i != member.Items[0]) is { } empty)
			(empty.Id, empty.Condition) = (SwordKind, 5);
		run.OpenBuilding(stage);
		// The frame handed back is the one after the building's opening talk, not the first frame
		// drawn.
		return (run, Quiet(run, Turn(run)));
	}

	private static int Purse(TownGame town) => town.Party.Records[town.Party.Steered].Gold;

	private static ScreenFrame Turn(TownGame town, short x = 0, short y = 0, PointerButtons buttons = PointerButtons.None) =>
		town.Turn(x, y, buttons, FrameMs, []);

	/// <summary>Advances with neutral frames while the building's talk is queued or blocked, at most a thousand, then one more.</summary>
	private static ScreenFrame Quiet(TownGame town, ScreenFrame frame)
	{
		// The cap keeps talk that never ends from stalling the sweep.
		for (int steps = 0; steps < 1000; steps++)
		{
			var building = town.Building;
			if (building == null || (!building.Talk.Queued && building.Talk.Blocked <= 0))
				break;
			frame = Turn(town);
		}
		// The frames taken in the loop are dropped; the one returned is always a new turn taken
		// after the talk ends or the cap is reached.
		return Turn(town);
	}

	/// <summary>Presses an element's middle: a frame's click, fourteen neutral frames, then neutral frames until the building's talk
	/// is done.</summary>
	private static ScreenFrame Press(TownGame town, ScreenFrame frame, int command, int argument)
	{
		// When no element matches, the default element is used and the press lands at its middle.
		var element = frame.ElementSpan.ToArray().FirstOrDefault(e => e.Command == command && e.Argument == argument);
		// The element's middle, e.g. left 100 and right 140 give x 120.
		short x = (short)((element.Left + element.Right) / 2), y = (short)((element.Top + element.Bottom) / 2);
		// The click frame's own result is not kept; the next frames hold the pointer in place with
		// no button.
		Turn(town, x, y, PointerButtons.LeftPressed);
		for (int f = 0; f < 14; f++)
			frame = Turn(town, x, y);
		return Quiet(town, frame);
	}
}
