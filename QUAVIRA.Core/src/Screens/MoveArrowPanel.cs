namespace QUAVIRA.Core.Screens;

/// <summary>
/// The move-arrow panel beside a dialogue: six arrow buttons that move
/// the party, the panel picture between them, and a slider whose thumb
/// tilts the view. Shown turns it on and off. A pressed arrow's picture
/// shifts by one pixel.
/// </summary>
public sealed class MoveArrowPanel
{
	public const int Arrows = 6;

	public const int Slider = 7;

	public const int PanelPicture = 6;

	public const int ThumbPicture = 7;

	private const int ArrowLeft = 466;



	private const int ArrowTop = 328;

	private const int ArrowStep = 19;

	private const int ArrowSize = 17;

	private const int Columns = 3;

	private const int PanelX = 528;

	private const int PanelY = 328;

	private const int SliderX = 524;

	private const int SliderTop = 321;

	private const int SliderSize = 14;

	private const int PressedShift = 1;

	private const int ThumbMost = 36;

	private const int ThumbLevel = 18;

	private const int PitchStep = 16;

	private const int MostPitch = 290;

	private const int GrabRow = 328;

	private const float ThumbScale = 0.0625f;

	private const float ThumbOffset = 18f;


	private const int CoveringDialog = 1;

	private int _grab;


	public bool Shown { get; set; }


	public int Thumb { get; private set; }


	public int FirstField { get; private set; }


	public int FieldCount { get; private set; }


	public int? Tilting { get; private set; }


	public void Register(List<ScreenElement> e, bool trapScreen, int dialogSize, float pitch, Func<int, bool> pressed)
	{
		FirstField = 0; FieldCount = 0;
		if (!Shown || trapScreen)
			return;

		// Only non-picture elements count as fields, so the six arrows and the slider take the
		// numbers from here.
		FirstField = e.Count(x => x.Command != (int)WorldCommand.None);
		// A covering dialog adds nothing, leaving FieldCount at 0.
		if (dialogSize == CoveringDialog)
			return;

		// Thumb is pitch / 16 + 18, held within 0 to 36: pitch 160 gives 28.
		Thumb = Held(X87.Chop(pitch * (double)ThumbScale + ThumbOffset));
		for (int i = 0; i < Arrows; i++)
		{
			// Three columns, 19 px apart: arrow 4 sits at (485, 347).
			int left = i % Columns * ArrowStep + ArrowLeft;
			int top = i / Columns * ArrowStep + ArrowTop;
			int shift = pressed(i) ? PressedShift : 0;
			e.Add(new ScreenElement((int)WorldCommand.MoveArrow, i, new ScreenArea(left, top, left + ArrowSize, top + ArrowSize), ScreenElementKind.Button, "", pressed(i)));
			e.Add(Picture(i, left + shift, top + shift));
		}
		e.Add(Picture(PanelPicture, PanelX, PanelY));
		int thumb = SliderTop + Thumb;
		e.Add(new ScreenElement((int)WorldCommand.MoveArrow, Slider, new ScreenArea(SliderX, thumb, SliderX + SliderSize, thumb + SliderSize), ScreenElementKind.Button, "", false));
		FieldCount = Arrows + 1;
	}


	private static ScreenElement Picture(int number, int x, int y) =>
		new((int)WorldCommand.None, number, new ScreenArea(x, y, x, y), ScreenElementKind.Button, "movearrow", false);


	public void Take(int member, int pointerY)
	{
		if (member < 0 || member >= Arrows)
			return;

		// Keeps the distance between the pointer and the thumb, so the thumb doesn't jump to the
		// pointer.
		_grab = pointerY - GrabRow - Thumb;
		Tilting = member;
	}


	/// <summary>The pitch to flip by, every frame the mouse is down — the
	/// slider's thumb is pitch over sixteen above eighteen.</summary>
	public float Drag(int pointerY, bool held)
	{
		if (held)
			Thumb = pointerY - GrabRow - _grab;
		Thumb = Held(Thumb);

		// Thumb 36 gives 288 and thumb 0 gives -288.
		int pitch = PitchStep * (Thumb - ThumbLevel);
		pitch = pitch > MostPitch ? MostPitch : pitch < -MostPitch ? -MostPitch : pitch;
		// On release the final pitch is still returned, then tilting ends.
		if (!held)
			Tilting = null;
		return pitch;
	}


	public void Stop() => Tilting = null;


	private static int Held(int place) => place < 0 ? 0 : Math.Min(place, ThumbMost);
}
