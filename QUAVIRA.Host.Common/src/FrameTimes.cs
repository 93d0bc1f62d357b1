using System.Diagnostics;
using System.Globalization;
using System.Runtime;

namespace QUAVIRA.Host.Common;

/// <summary>Where a frame goes, broken down by phase, and collected over a frame to report on.</summary>
public sealed partial class FrameTimes
{
	/// <summary>The parts a frame's time is split into.</summary>
	public enum Phase { Input, Simulate, Draw, Present, Gpu }

	/// <summary>
	/// Phase values double as array indexes, so they must stay numbered 0 to PhaseCount - 1 in
	/// declaration order.
	/// </summary>
	private static readonly int PhaseCount = Enum.GetValues<Phase>().Length;

	private readonly List<Frame> _frames = new();
	private readonly Stopwatch _clock = Stopwatch.StartNew();
	private double[] _current = new Double[PhaseCount];
	private long[] _currentAllocated = new long[PhaseCount];
	private (int, int, int) _collections;
	private long _allocated;
	private TimeSpan _paused;
	private long _phaseStart;

	public IReadOnlyList<Frame> Frames => _frames;

	/// <summary>Starts a frame.</summary>
	public void BeginFrame()
	{
		// Fresh arrays each frame, because EndFrame stores these references in the Frame; reusing
		// them would overwrite frames already recorded.
		_current = new Double[PhaseCount];
		_currentAllocated = new long[PhaseCount];
		_collections = (GC.CollectionCount(0), GC.CollectionCount(1), GC.CollectionCount(2));
		_allocated = GC.GetTotalAllocatedBytes();
		_paused = GC.GetTotalPauseDuration();
		// Time from here to the first Mark is charged to whatever phase that Mark names.
		_phaseStart = _clock.ElapsedTicks;
	}

	/// <summary>Ends a phase and starts the next one.</summary>
	public void Mark(Phase phase)
	{
		var now = _clock.ElapsedTicks;

		// Stopwatch ticks to milliseconds: at a frequency of 10,000,000, 50,000 ticks give 5 ms.
		_current[(int)phase] += (now - _phaseStart) * 1000d / Stopwatch.Frequency;
		_phaseStart = now;

		var allocated = GC.GetTotalAllocatedBytes();

		// Bytes allocated since the previous Mark or BeginFrame are charged to this phase.
		_currentAllocated[(int)phase] += allocated - _allocated;
		_allocated = allocated;
	}

	/// <summary>Moves time between phases without starting one.</summary>
	public void Move(Phase from, Phase to, double ms)
	{
		// Clamped so the source phase never goes below zero; the frame total is unchanged either
		// way.
		ms = Math.Min(ms, _current[(int)from]);
		_current[(int)from] -= ms;
		_current[(int)to] += ms;
	}

	/// <summary>Ends a frame, with the thing it did and what it cost the GPU.</summary>
	public void EndFrame(uint gameMs = 0, string what = "", int uploaded = 0, long textureBytes = 0, float moved = 0)
	{
		// Counts and pause time are taken as differences from the BeginFrame baseline, so only
		// this frame's collections show.
		var collections = (GC.CollectionCount(0) - _collections.Item1, GC.CollectionCount(1) - _collections.Item2,
			GC.CollectionCount(2) - _collections.Item3);

		_frames.Add(new(_current, gameMs, collections,
			(GC.GetTotalPauseDuration() - _paused).TotalMilliseconds, _currentAllocated, uploaded, textureBytes, what,
			moved));
	}

	/// <summary>Marks when a key for motion went down, so the gap to the frame showing it is measured. The key is taken when its
	/// event was queued, which can be before the frame that drains it began, so pass how much of that frame had passed by then.</summary>
	public void KeyDown(long ticksAgo = 0)
	{
		// While a press is still waiting for motion, later presses are ignored, so the gap runs
		// from the earliest one.
		if (_keyDownAt < 0)
		{
			// ticksAgo is in Stopwatch ticks, not milliseconds.
			_keyDownAt = _clock.ElapsedTicks - ticksAgo;
			_framesSinceKey = 0;
		}
	}

	/// <summary>Presents a frame, pairing it with the key that caused it if the view moved, and how many frames
	/// since the key that took.</summary>
	public void Presented(bool viewMoved)
	{
		if (_keyDownAt < 0)
		{
			return;
		}

		// Counts the frame that shows the motion too, so 1 means the first frame presented after
		// the key moved the view.
		_framesSinceKey++;

		if (viewMoved)
		{
			_keyToMotion.Add((_clock.ElapsedTicks - _keyDownAt) * 1000d / Stopwatch.Frequency);
			_keyToMotionFrames.Add(_framesSinceKey);
			// -1 means no press is pending, and clearing it lets the next KeyDown start a new
			// measurement.
			_keyDownAt = -1;
		}
	}

	private readonly List<double> _keyToMotion = new();
	private readonly List<int> _keyToMotionFrames = new();
	private long _keyDownAt = -1;
	private int _framesSinceKey;

	/// <summary>Everything measured over the frames so far.</summary>
	public string Report()
	{
		if (_frames.Count == 0)
		{
			return "frame times: no frame";
		}

		var lines = new List<string> { $"frame times over {_frames.Count} frames (ms): phase mean median p95 p99 max" };

		foreach (var phase in Enum.GetValues<Phase>())
		{
			lines.Add(Line(phase.ToString(), _frames.Select(f => f.Phases[(int)phase]).ToArray()));
		}

		var totals = _frames.Select(f => f.Total).ToArray();

		lines.Add(Line("total", totals));
		// From the mean frame time, e.g. a mean of 16.7 ms gives 59.9.
		lines.Add(F($"  frames per second {1000 / totals.Average():F1}"));

		var median = Percentile(totals, 0.5);

		lines.Add(F($"  hitches: {totals.Count(t => t > 2 * median)} frames over twice the median, {totals.Count(t => t > 50)} over 50 ms"));
		lines.Add("  longest: " + String.Join("; ", _frames.Select((f, i) => (f, i)).OrderByDescending(t => t.f.Total).Take(5)
			.Select(t => Describe(t.f, t.i))));
		// Pause sum and maximum leave out the first frame; DefaultIfEmpty makes the maximum 0 when
		// there is only one frame.
		lines.Add(F($"  collections: gen0 {_frames.Sum(f => f.Collections.Item1)}, gen1 {_frames.Sum(f => f.Collections.Item2)}, gen2 {_frames.Sum(f => f.Collections.Item3)}, ") +
			F($"paused {_frames.Skip(1).Sum(f => f.PauseMs):F1} ms after the first frame (longest {_frames.Skip(1).Select(f => f.PauseMs).DefaultIfEmpty().Max():F1}); ") +
			F($"allocated {_frames.Average(f => f.Allocated) / 1024:F0} KB a frame (median ") +
			F($"{Percentile(_frames.Select(f => (double)f.Allocated).ToArray(), 0.5) / 1024:F0} KB: ") +
			String.Join(", ", Enum.GetValues<Phase>().Select(p => F($"{p} {Percentile(_frames.Select(f => (double)f.AllocatedBy[(int)p]).ToArray(), 0.5) / 1024:F0}"))) + "); " +
			F($"uploaded {_frames.Average(f => f.Uploaded) / 1024:F1} KB a frame, new textures {_frames.Sum(f => f.TextureBytes) / 1048576d:F1} MB"));
		lines.Add(F($"  game time {_frames.Sum(f => (double)f.GameMs):F0} ms against {totals.Sum():F0} ms of wall time ({_frames.Sum(f => (double)f.GameMs) / totals.Sum():P1})"));
		lines.Add("  " + Evenness());
		lines.Add(_keyToMotion.Count == 0
			? "  key to motion: no key went down"
			: F($"  key to motion: {_keyToMotion.Count} presses, mean {_keyToMotion.Average():F1} ms, max {_keyToMotion.Max():F1} ms, frames {String.Join(",", _keyToMotionFrames)}"));

		return String.Join(Environment.NewLine, lines);
	}

	/// <summary>One line, for a run that takes several screens and cannot keep the frames for each.</summary>
	public const string SummaryHeader =
		"screen: frames; first frame ms; later frames median p95 max ms; allocated KB a frame (median); " +
		"uploaded KB a frame (median); new textures KB after the first frame";

	public static string Summary(string name, IReadOnlyList<Frame> frames)
	{
		// Percentile fails on an empty array, and with one frame there are no later frames.
		if (frames.Count < 2)
		{
			return $"{name}: {frames.Count} frame";
		}

		// The first frame is reported on its own and kept out of the later statistics.
		var later = frames.Skip(1).ToArray();
		var laterTotals = later.Select(f => f.Total).ToArray();

		return F($"{name}: {frames.Count}; {frames[0].Total:F1}; {Percentile(laterTotals, 0.5):F2} {Percentile(laterTotals, 0.95):F2} {laterTotals.Max():F1}; ") +
			F($"{Percentile(later.Select(f => (double)f.Allocated).ToArray(), 0.5) / 1024:F0}; {Percentile(later.Select(f => (double)f.Uploaded).ToArray(), 0.5) / 1024:F1}; ") +
			F($"{later.Sum(f => f.TextureBytes) / 1024d:F0}");
	}

	/// <summary>Writes every frame out, so it can be looked at or compared later.</summary>
	public void WriteCsv(string path)
	{
		var lines = new List<string>
		{
			"frame,input,simulate,draw,present,gpu,total,game_ms,gen0,gen1,gen2,pause_ms,allocated,uploaded,texture_bytes,moved,what,allocated_simulate,allocated_draw",
		};

		// Invariant formatting keeps decimal points from being written as commas; only the
		// Simulate and Draw allocations get columns.
		lines.AddRange(_frames.Select((f, i) => F($"{i},{f.Phases[0]:F3},{f.Phases[1]:F3},{f.Phases[2]:F3},{f.Phases[3]:F3},{f.Phases[4]:F3},{f.Total:F3},{f.GameMs},") +
			F($"{f.Collections.Item1},{f.Collections.Item2},{f.Collections.Item3},{f.PauseMs:F2},{f.Allocated},{f.Uploaded},{f.TextureBytes},{f.Moved:F2},{f.What},") +
			F($"{f.AllocatedBy[1]},{f.AllocatedBy[2]}")));

		File.WriteAllLines(path, lines);
	}

	/// <summary>How steady the pan is: a jerk stands out in the steps being unequal, and the game time each moving frame advanced is listed.</summary>
	private string Evenness()
	{
		// A frame counts only if the one before it also moved, so the first frame of each pan is
		// left out.
		var moving = _frames.Where((f, i) => f.Moved > 0 && i > 0 && _frames[i - 1].Moved > 0).ToList();

		if (moving.Count < 10)
		{
			return "evenness: the view moved on fewer than 10 consecutive frames";
		}

		var steps = moving.Select(f => (double)f.Moved).ToArray();
		// Difference relative to the mean of the two steps: 10 then 12 gives 2 / 11, or 18.2%.
		// Both steps are above zero, so the divisor never is.
		var variation = steps.Skip(1).Select((s, i) => Math.Abs(s - steps[i]) / ((s + steps[i]) / 2)).ToArray();

		return F($"evenness over {moving.Count} moving frames: step {steps.Average():F1} units, a step differs from the one before by {variation.Average():P1} (median ") +
			F($"{Percentile(variation, 0.5):P1}, p95 {Percentile(variation, 0.95):P1}); game ms a frame ") +
			String.Join(" ", moving.GroupBy(f => f.GameMs).OrderBy(g => g.Key).Select(g => F($"{g.Key}:{g.Count()}")));
	}

	private static string Describe(Frame f, int index) =>
		F($"#{index} {f.Total:F1} ms ({f.What}; in {f.Phases[0]:F1} sim {f.Phases[1]:F1} draw {f.Phases[2]:F1} present {f.Phases[3]:F1} gpu {f.Phases[4]:F1}") +
		(f.Collections.Item1 != 0 || f.Collections.Item2 != 0 || f.Collections.Item3 != 0 ? F($", gc {f.Collections.Item1}/{f.Collections.Item2}/{f.Collections.Item3} paused {f.PauseMs:F1}") : "") +
		(f.Uploaded > 0 ? F($", up {f.Uploaded / 1024d:F0} KB") : "") +
		(f.TextureBytes > 0 ? F($", new textures {f.TextureBytes / 1024d:F0} KB") : "") +
		")";

	private static string Line(string name, double[] values) =>
		F($"  {name,-9} {values.Average(),7:F2} {Percentile(values, 0.5),7:F2} {Percentile(values, 0.95),7:F2} {Percentile(values, 0.99),7:F2} {values.Max(),7:F2}");

	private static double Percentile(double[] values, double p)
	{
		var sorted = values.Order().ToArray();

		// Nearest rank, no interpolation: index floor(n * p), clamped to the last, so with 10
		// values p95 is the maximum.
		return sorted[Math.Min(sorted.Length - 1, (int)(sorted.Length * p))];
	}

	private static string F(FormattableString s) => s.ToString(CultureInfo.InvariantCulture);
}
