namespace QUAVIRA.Runner.Menus;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// The settings screen: pages of rows whose values cycle or toggle, three buttons and a note line.
/// </summary>
public sealed class SettingsMenu
{
	public SettingsMenu(GameSettings current)
	{
		Current = current;
		// Draft starts equal to Current, so Changed is false until a row is stepped or a key
		// rebound.
		Draft = current;
		Notice = "";
	}

	/// <summary>The values the game is running with.</summary>
	public GameSettings Current { get; private set; }

	/// <summary>The edits made this visit; Apply copies them to Current.</summary>
	public GameSettings Draft { get; private set; }

	/// <summary>Which SettingRows.Pages page is on screen.</summary>
	public int Page { get; private set; }

	/// <summary>The selected setting row, or, past the rows, the selected one of the Buttons.</summary>
	public int Selected { get; private set; }

	/// <summary>Non-null while a key-binding row is waiting for the key to use for it; the row's action.</summary>
	public string? Binding { get; private set; }

	/// <summary>True once Back (the last button) or Escape has dismissed the screen.</summary>
	public bool Closed { get; private set; }

	/// <summary>The line shown until the next input: a reason, a result, or "".</summary>
	public string Notice { get; private set; }

	/// <summary>The row under the pointer, or null when the pointer is over none.</summary>
	public int? Hovered { get; private set; }

	/// <summary>
	/// The note wins; otherwise the hovered row's help, else the selected row's; a selected button
	/// falls through to the restart hint.
	/// </summary>
	public string Line =>
		Notice.Length > 0 ? Notice
		: ((Hovered ?? Selected) is var at && at >= 0 && at < Rows.Count && Rows[at].Help.Length > 0 ? Rows[at].Help
		   : "* shows after a restart");

	/// <summary>
	/// A row outside this page's range clears the hover instead of pointing past the list.
	/// </summary>
	public void Hover(int? row) => Hovered = row is int at && at >= 0 && at < Rows.Count ? at : null;

	/// <summary>The setting rows of the current page, read from SettingRows so this screen and its tests agree.</summary>
	public IReadOnlyList<SettingRow> Rows => SettingRows.Of(Page);

	/// <summary>True while the draft differs from what is in force; pages edit one draft, so this covers them all.</summary>
	public bool Changed => Serialized(Draft) != Serialized(Current);

	/// <summary>What Apply's commit does: hand the new values on.</summary>
	public System.Action<GameSettings, IReadOnlyList<string>>? Applied { get; set; }

	/// <summary>The buttons under the rows; Press indices and Back are relative to the setting rows.</summary>
	public static IReadOnlyList<MenuCommand> Buttons { get; } = new[]
		{ MenuCommand.Apply, MenuCommand.Defaults, MenuCommand.Back };

	// ------------------------------------------------------------ input

	public void Press(MenuKey key)
	{
		// While a binding waits, every key but Back is swallowed here; the key itself arrives
		// through KeyPressed.
		if (Binding is not null) { Binding = key is MenuKey.Back ? null : Binding; return; } // Escape gives up

		int slots = Rows.Count + Buttons.Count;

		Hovered = null; // the keys say they are for this moment; the mouse takes the next point
		switch (key)
		{
			// Adding slots - 1 keeps the sum non-negative, so Up from 0 wraps to the last button:
			// with 5 rows and 3 buttons, (0 + 7) % 8 = 7.
			case MenuKey.Up: Selected = (Selected + slots - 1) % slots; break;
			case MenuKey.Down: Selected = (Selected + 1) % slots; break;
			case MenuKey.Left:
			case MenuKey.Right:
				if (Selected < Rows.Count)
					Do(key is MenuKey.Left ? MenuCommand.Decrease : MenuCommand.Increase, Selected);
				else
					Do(MenuCommand.Tab,
						(Page + (key is MenuKey.Left ? SettingRows.Pages.Count - 1 : 1)) % SettingRows.Pages.Count);
				break;
			case MenuKey.Enter:
				// Enter on a row steps it forward like Right; on a button it runs that button.
				if (Selected < Rows.Count) Do(MenuCommand.Increase, Selected);
				else Do(Buttons[Selected - Rows.Count], 0);
				break;
			case MenuKey.Back: Do(MenuCommand.Back, 0); break;
		}
	}

	/// <summary>
	/// One mouse-or-keyboard command; the rows and buttons are exactly those of the keyboard. After an
	/// action the note line shows what happened or what to restart for; selecting and changing pages clear it.
	/// </summary>
	public void Do(MenuCommand command, int argument)
	{
		// Cleared first, so only a note set by this command is left showing.
		Notice = "";
		switch (command)
		{
			case MenuCommand.Tab when argument >= 0 && argument < SettingRows.Pages.Count:
			{
				// Keep a selected button selected on the new page; a selected row goes back to the first row
				int button = Selected - Rows.Count;
				Page = argument;
				Binding = null;
				Hovered = null;
				Selected = button >= 0 ? Rows.Count + button : 0;
				break;
			}
			case MenuCommand.Row when argument >= 0 && argument < Rows.Count:
				Selected = argument; // hovering too, so the keyboard continues from here
				break;
			case MenuCommand.Decrease or MenuCommand.Increase when argument >= 0 && argument < Rows.Count:
			{
				Selected = argument;
				SettingRow row = Rows[argument];

				// Only Increase starts a binding; Decrease on a key row still goes through Step.
				if (row.KeyAction is { } action && command is MenuCommand.Increase)
				{
					// "Bind a key" step: wait for the key itself, then rebind
					Binding = action;
					Notice = "Press a key for " + row.Label + " (Escape gives up)";
					break;
				}

				Draft = row.Step(Draft, command is MenuCommand.Increase ? 1 : -1);
				break;
			}
			case MenuCommand.Defaults:
				// Rows on other pages keep their draft edits.
				Draft = SettingRows.Defaults(Draft, Page); // one page's rows
				break;
			case MenuCommand.Apply:
				Apply();
				break;
			case MenuCommand.Back:
				Closed = true;
				break;
		}
	}

	/// <summary>
	/// Takes a key for the binding in progress (its name as a KeyAction constant); ignored with none.
	/// </summary>
	public bool KeyPressed(string keyName)
	{
		string? asked = Binding;

		if (asked is null || string.IsNullOrWhiteSpace(keyName))
			return false;

		// Chord actions take the key name as given; every other action goes through
		// KeySettings.Bare.
		string chord = KeySettings.ChordActions.Contains(asked) ? keyName : KeySettings.Bare(keyName);
		Draft = Draft with { Keys = Draft.Keys.Bound(asked, chord) };
		Binding = null;
		return true;
	}

	/// <summary>
	/// The interface look was changed outside this menu: adopt the new baseline, take the applied look
	/// into the draft as well, and let the note line say so.
	/// </summary>
	public void LookChanged(GameSettings applied)
	{
		Current = applied;

		// Each InterfaceLooks part is copied from applied into the draft; every other draft edit
		// stays.
		GameSettings fresh = InterfaceLooks.Parts
			.Aggregate(Draft, (d, p) => p.Set(d, p.Get(applied)));

		Draft = fresh with
		{
			Display = fresh.Display with { InterfaceLook = applied.Display.InterfaceLook, EnhancedLook = applied.Display.EnhancedLook }
		};
		Notice = "Interface look: " + applied.LookName();
	}

	/// <summary>
	/// The commit: draft becomes current; the rows that need a restart and whose value moved are named
	/// on the note line and handed to Applied.
	/// </summary>
	private void Apply()
	{
		// Compared against Current before it is replaced below, otherwise no row would ever show
		// as moved.
		List<string> restartRows = SettingRows.All
			.Where(r => r.Restart && r.Value(Draft) != r.Value(Current))
			.Select(r => r.Label)
			.ToList();

		Current = Draft;
		Notice = restartRows.Count is 0 ? "Applied" : "Applied; at the next start: " + string.Join(", ", restartRows);
		// Invoked after Current is updated, so the handler sees the same values the menu now
		// reports.
		Applied?.Invoke(Current, restartRows);
	}

	/// <summary>Every row's current text in order: what "did anything change" compares.</summary>
	private static string Serialized(GameSettings s) =>
		string.Join("|", SettingRows.All.Select(r => r.Value(s)));
}
