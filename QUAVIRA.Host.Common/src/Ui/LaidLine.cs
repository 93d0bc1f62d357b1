namespace QUAVIRA.Host.Common.Ui;

/// <summary>Where the classic layout would put a banner line, in design space: its
/// position, alignment, the room it has and the box it occupies (left, top,
/// right, bottom).</summary>
internal readonly record struct LineFit(float X, int Top, string Align, float Room,
	(int Left, int Top, int Right, int Bottom) Box) {
	/// <summary>
	/// These members are set through init after construction. A default(LineFit) has Size 0, not 1,
	/// because the initializer runs only through the primary constructor.
	/// </summary>
	public int Tail { get; init; }
	/// <summary>Whether the line is centred.</summary>
	public bool Centred { get; init; }
	public bool Free { get; init; }
	/// <summary>Design-space size this line is drawn at, 1 unless set.</summary>
	public float Size { get; init; } = 1;
}

/// <summary>One line in its drawn, fitted form: the runs, the backing plate in
/// design space with its tint, the fit factors, the text shown, its width and
/// the room it had.</summary>
internal sealed record LaidLine(IReadOnlyList<TextRun> Runs,
	(int Left, int Top, int Right, int Bottom, (byte R, byte G, byte B) Tint)? Plate,
	float Shrink, float Squeeze, string Shown, float Width, float Room) {
	/// <summary>Per rendered character, in drawing order: its position in designed
	/// units (pen origin, baseline at zero) and its colour; empty unless set.</summary>
	public IReadOnlyList<(char Character, float X, float Y, (byte R, byte G, byte B) Tint)> Symbols { get; init; } = [];
}
