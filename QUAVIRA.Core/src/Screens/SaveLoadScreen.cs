/*
 * Builds the strings the save/load screen shows and the hit areas it is clicked through.
 * SaveLoadTexts loads its prompts, four date formats and twelve month names from a string table,
 * and picks a date format by hour. ClassicSaveLoadLayout rebuilds its elements from the screen's
 * state each turn and keeps them, so Pick maps a pointer against the latest Build.
 */
using QUAVIRA.Core.Text;

namespace QUAVIRA.Core.Screens;

/// <summary>The strings the screen speaks, from the string table (5074–5080 and the month names).</summary>
public sealed record SaveLoadTexts(string Overwrite, string DescriptionPrompt,
	string DeleteQuestion, IReadOnlyList<string> DateFormats, IReadOnlyList<string> Months)
{
	const int Midnight = 0;
	const int Noon = 1;
	const int Afternoon = 2;
	const int Morning = 3;
	const int HalfDay = 12;
	const int Day = 24;

	const int OverwriteText = 5078;
	const int PromptText = 5079;
	const int DeleteText = 5080;
	const int FirstDateFormat = 5074;
	const int DateFormatCount = 4;
	const int January = 6900;
	const int MonthCount = 12;

	public string Date(int year, int month, int day, int hour, int minute)
	{
		string name = Months[month - 1];
		// Hour 0 or 24 uses format 0 with only the minute, 12 uses format 1, and hours above 12
		// drop by twelve for format 2 (15:05 passes 3 and 5). Hours 1 to 11 use format 3. Month is
		// 1-based, so month 1 reads Months[0].
		return hour is Midnight or Day
			? CFormat.Sprintf(DateFormats[0], name, day, year, minute)
			: hour == HalfDay ? CFormat.Sprintf(DateFormats[1], name, day, year, hour, minute)
			: hour > HalfDay ? CFormat.Sprintf(DateFormats[2], name, day, year, hour - HalfDay, minute)
			: CFormat.Sprintf(DateFormats[3], name, day, year, hour, minute);
	}

	/// <summary>
	/// The ids are read in ascending order, so DateFormats[0] is text FirstDateFormat and Months[0]
	/// is text January.
	/// </summary>
	public static SaveLoadTexts From(StringTable strings) =>
		new(strings.Text(OverwriteText), strings.Text(PromptText), strings.Text(DeleteText),
			new System.Collections.ObjectModel.ReadOnlyCollection<string>([
				.. Enumerable.Range(FirstDateFormat, DateFormatCount).Select(strings.Text)]),
			new System.Collections.ObjectModel.ReadOnlyCollection<string>([.. Enumerable.Range(January, MonthCount).Select(strings.Text)]));
}

/// <summary>The one layout the classic screen is drawn to: the EXIT button, the SAVE (or RESUME) button, and
/// seven description boxes at 108,<i>y</i>.</summary>
public sealed class ClassicSaveLoadLayout : ISaveLoadLayout
{
	const int ButtonY = 338;
	const int ButtonSize = 29;
	const int ExitX = 105;
	const int SaveX = 330;
	const int SlotX = 108;
	const int SlotWidth = 245;
	const int SlotHeight = 36;

	/// <summary>
	/// One top edge per slot, indexed by slot number 0 to 6.
	/// </summary>
	static ReadOnlySpan<int> SlotY => [32, 75, 118, 161, 204, 247, 291];

	ScreenLayout _built = ScreenLayout.Empty;

	public ScreenLayout Build(SaveLoadScreen screen)
	{
		var elements = new List<ScreenElement>
		{
			Field((int)SaveLoadCommand.Exit, Button(ExitX), "exit",
				pressed: screen.Press[(int)SaveLoadCommand.Exit] > 0),
		};
		SaveLoadCommand go = screen.Restore ? SaveLoadCommand.Resume : SaveLoadCommand.Save;
		elements.Add(Field((int)go, Button(SaveX), screen.Restore ? "resume" : "save",
			screen.Press[(int)go] > 0));
		for (int slot = 0; slot < 7; slot++)
		{
			SaveSlot? header = screen.SlotHeaders[slot];
			// An empty slot shows no text; a filled one joins its description and date with "~".
			string text = header is null ? "" : header.Description + "~" + header.Date;
			elements.Add(Field((int)SaveLoadCommand.Slot + slot, new ScreenArea(SlotX, SlotY[slot],
				SlotX + SlotWidth, SlotY[slot] + SlotHeight), text, screen.State.Slot == slot));
		}

		// Until the first Build, _built is Empty, so Pick finds nothing and returns null.
		return _built = new ScreenLayout(elements);
	}

	public (SaveLoadCommand Command, int Argument)? Pick(ScreenPointer pointer)
	{
		ScreenElement? element = _built.Field(_built.FieldAt(pointer.X, pointer.Y));
		// Arguments below Slot are plain commands with argument 0; argument Slot+3 reads as (Slot,
		// 3).
		return element is null ? null : element.Argument < (int)SaveLoadCommand.Slot
			? ((SaveLoadCommand)element.Argument, 0)
			: (SaveLoadCommand.Slot, element.Argument - (int)SaveLoadCommand.Slot);
	}

	static ScreenArea Button(int x) => new(x, ButtonY, x + ButtonSize, ButtonY + ButtonSize);

	/// <summary>
	/// Command is value+1, so the Exit field, whose value may be 0, still has a nonzero Command and
	/// counts as a field.
	/// </summary>
	static ScreenElement Field(int value, ScreenArea area, string text, bool pressed) =>
		new(value + 1, value, area, ScreenElementKind.Button, text, pressed);
}
