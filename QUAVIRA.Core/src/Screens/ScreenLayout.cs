namespace QUAVIRA.Core.Screens;

/// <summary>A rectangle on the screen, inclusive of both its sides.</summary>
public readonly record struct ScreenArea(int Left, int Top, int Right, int Bottom)
{
	public static ScreenArea OfPicture(int x, int y, ScreenSize size) =>
		new(x, y, x + size.Width, y + size.Height);

	public bool Holds(int x, int y) => x >= Left && x <= Right && y >= Top && y <= Bottom;
}

/// <summary>How big a sprite is, in the pixels it is drawn in on screen.</summary>
public readonly record struct ScreenSize(int Width, int Height);

/// <summary>One hit area: where it is, what a click on it does, and how it is shown. A <see cref="Command"/> of
/// zero, or an <see cref="Inert"/> element, is not a field and gets no number.</summary>
public sealed record ScreenElement(int Command, int Argument, ScreenArea Area, ScreenElementKind Kind,
	string Text = "", bool Pressed = false)
{
	/// <summary>Which of the two looks to draw a button with.</summary>
	public int Group { get; init; }

	/// <summary>Drawn but never counted and never clicked.</summary>
	public bool Inert { get; init; }

	/// <summary>A variant of the element's look, or −1 for none.</summary>
	public int Variant { get; init; } = -1;

	/// <summary>The second of them.</summary>
	public const int SecondLook = 1;
}

/// <summary>The hit areas of a screen, as they are at one moment: clicking anywhere on the screen is the same
/// as clicking the first hit area that holds the point, and each accepted field gets the number of its place
/// in the list.</summary>
public sealed class ScreenLayout
{
	public ScreenLayout(IReadOnlyList<ScreenElement> elements) => Elements = elements;

	public IReadOnlyList<ScreenElement> Elements { get; }

	/// <summary>What a click anywhere on the screen reads as.</summary>
	public IEnumerable<ScreenElement> Fields => Elements.Where(e => e.Command != 0 && !e.Inert);

	/// <summary>The number of the field under the pointer, or 0 when none is there.</summary>
	public int FieldAt(int x, int y)
	{
		// Only fields are numbered, from 1, so inert and command-zero elements never shift the
		// numbers and 0 can mean none.
		int number = 0;
		foreach (ScreenElement element in Fields)
		{
			number++;
			// Where areas overlap, the one earlier in the list wins.
			if (element.Area.Holds(x, y)) return number;
		}
		return 0;
	}

	/// <summary>The field with the number <paramref name="number"/>, or <c>null</c> when there is none.</summary>
	public ScreenElement? Field(int number) => number <= 0 ? null : Fields.ElementAtOrDefault(number - 1);

	/// <summary>
	/// Has no fields, so FieldAt gives 0 and Field gives null.
	/// </summary>
	public static ScreenLayout Empty { get; } = new([]);
}
