namespace QUAVIRA.Host.Common.Shots;
/// <summary>
/// What the gallery says about one run: whether this commit drew something the last one did not,
/// and whether that thing is closer to the original or further away from it.
/// </summary>
internal sealed record ShotVerdict(
	ShotScore ToOriginal,
	ShotScore? BaselineToOriginal,
	ShotScore? Moved,
	ShotStatus Status) {

	public bool Fails => Status is ShotStatus.Changed or ShotStatus.Worse;
	/// <summary>
	/// Closer needs a Changed run with no band further from the original than the baseline's.
	/// </summary>
	public bool Closer => BaselineToOriginal is { } baseline && Moved is not null && Status == ShotStatus.Changed && Bands(ToOriginal).Zip(Bands(baseline)).All(p => p.First <= p.Second);

	/// <summary>
	/// Without a baseline the run is new. Otherwise it has regressed when any band lies further from
	/// the original than the baseline did by more than the tolerance, has changed when the pictures
	/// moved by more than the tolerance, and is unchanged else.
	/// </summary>
	public static ShotVerdict Judge(ShotScore toOriginal, ShotScore? baselineToOriginal, ShotScore? moved, ShotTolerance tolerance) {
		// Missing either score yields New, with both dropped from the verdict.
		if (baselineToOriginal is not { } baseline || moved is not { } current)
			return new ShotVerdict(toOriginal, null, null, ShotStatus.New);

		// Regressed wins over Changed: one band worse than the baseline by more than the tolerance
		// is enough, however little the pictures moved.
		ShotStatus status = Bands(toOriginal).Zip(Bands(baseline)).Any(p => p.First - p.Second > tolerance.Worse) ? ShotStatus.Worse
			: current.Max > tolerance.Moved ? ShotStatus.Changed
			: ShotStatus.Same;
		return new ShotVerdict(toOriginal, baseline, current, status);
	}

	private static double[] Bands(ShotScore s) => [s.Top, s.Middle, s.Bottom];
}
