using QUAVIRA.Core.Screens;
using QUAVIRA.HostApi;
using QUAVIRA.Runner.Walk;

namespace QUAVIRA.Runner.Sweep;

/// <summary>Input for a walk game, one frame at a time: held buttons, clicks, picks and typed keys.</summary>
internal sealed class SweepInput(WalkGame game)
{
	public WalkGame Game => game;
	public const int FightBall = 0;
	public const int UseBall = 3;
	public const int TalkBall = 4;

	/// <summary>
	/// One counter for every kind of input, so frame numbers never repeat or go back.
	/// </summary>
	private uint _n;

	/// <summary>Runs the game forward, the given buttons held every frame.</summary>
	public void Frames(int count, WalkButtons buttons = WalkButtons.None)
	{
		for (int f = 0; f < count; f++)
			game.Frame(new FrameInput(_n++, 33, (ushort)buttons, 0, 0, -1));
	}

	/// <summary>Presses an area just inside its top-left corner.</summary>
	public void Click(ScreenArea area)
	{
		game.Frame(Clicked(area));
	}

	/// <summary>Chooses one of an answered command's options.</summary>
	public void Answer(int index)
	{
		Click(ClassicInterface.Answer(index, 2));
	}

	/// <summary>Picks a verb ball (fight, rest, shoot, use, talk).</summary>
	public void Ball(int ball)
	{
		// ModeBall takes a position in ModeBalls, not a ball id, so the position is looked up; a
		// ball absent from the list throws.
		Click(ClassicInterface.ModeBall(Enumerable.Range(0, ClassicInterface.ModeBalls.Count).First(i => ClassicInterface.ModeBalls[i].Mode == ball)));
	}

	/// <summary>A frame that holds the use button and carries a pick with it.</summary>
	public void Use(int pick)
	{
		game.Frame(new FrameInput(_n++, 33, (ushort)WalkButtons.Use, 0, 0, pick));
	}

	/// <summary>One released frame that hands the game a run of typed characters followed by a return.</summary>
	public void Type(string text) =>
		game.Frame(new FrameInput(_n++, 33, 0, 0, 0, -1) { Typed = TypedKeys.Of(text + "\r") });

	/// <summary>
	/// One unit in from the corner, so the press lands inside the area and not on its edge.
	/// </summary>
	private FrameInput Clicked(ScreenArea area) => new(_n++, 33, 0, 0, 0, -1)
	{
		MouseX = (short)(area.Left + 1), MouseY = (short)(area.Top + 1), Pointer = PointerButtons.LeftPressed,
	};
}
