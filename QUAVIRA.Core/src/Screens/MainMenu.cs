using System.Collections.Generic;
using System.Linq;
using QUAVIRA.Core.Sound;
using QUAVIRA.Core.Text;

namespace QUAVIRA.Core.Screens;

/// <summary>
/// The front menu's picture page over the Main.lua menu loop's data: the buttons' labels, the EXE
/// buttons (<see cref="ClassicButton"/> — MFC FVCUSTOM PUSHBUTTON geometry) and the cue of each
/// click.
/// Turn/ <c>FrontPipsMenu</c> (MENU.CPP 2517): a click blinks the button and
/// defers the action for 0.3 s, and <see cref="Chosen"/> latches when it elapses. The credits
/// page waits for any click or key (<c>MenuCredits</c>) and returns to the menu.
/// </summary>
public sealed class MainMenu
{
	private const int StartText = 5147, IntroText = 5043, CreditsText = 5044, QuitText = 5039;
	private const int BlinkMs = 300;

	private const int CentreX = 320;

	private const byte Escape = 27, Return = 13, Space = 32;

	/// <summary>Widget rows top-down: Quit, Credits, Intro, Start (MenuPipsEnsure).</summary>
	private static readonly int[] Rows = [382, 352, 322, 292];

	private readonly string[] _labels;
	private readonly ScreenSize _button;
	private readonly SoundCues? _sounds;

	public MainMenu(StringTable strings, ScreenSize button, SoundCues? sounds)
	{
		// The label order must match Rows, because element i takes _labels[i].
		_labels = [strings.Text(QuitText), strings.Text(CreditsText), strings.Text(IntroText), strings.Text(StartText)];
		_button = button;
		_sounds = sounds;
	}

	/// <summary>The picture page; the screen redraws the menu or the credits background by it.</summary>
	public FrontPicture Picture { get; private set; } = FrontPicture.Menu;

	/// <summary>The latched deferred action (FrontCommand.None while menuing).</summary>
	public FrontCommand Chosen { get; private set; }

	public void Reopen()
	{
		Chosen = FrontCommand.None;
		Picture = FrontPicture.Menu;
		_blinking = FrontCommand.None;
	}

	/// <summary>Shows the credits page and clears the latched action (scrpt Client.lua).</summary>
	public void ShowCredits()
	{
		Chosen = FrontCommand.None;
		Picture = FrontPicture.Credits;
	}

	/// <summary>The menu page's four buttons (MenuPipsEnsure rows; credits is a bare background).</summary>
	public ScreenLayout Layout
	{
		get
		{
			if (Picture == FrontPicture.Credits) return ScreenLayout.Empty;
			// Buttons are centred on x 320. A 206-wide button starts at 320 - 103 = 217.
			var x = CentreX - _button.Width / 2;
			// Field i + 1 is cast straight to FrontCommand on a click, so row order decides which
			// command each button sends. A button is drawn lit while its command blinks.
			return new([.. Rows.Select((y, i) => new ScreenElement(
				i + 1, i, ScreenArea.OfPicture(x, y, _button),
				ScreenElementKind.Button, _labels[i], (int)_blinking == i + 1))]);
		}
	}

	public void Turn(ScreenPointer pointer, int elapsedMs, IReadOnlyList<byte> typed)
	{
		if (Picture == FrontPicture.Credits)
		{
			// Any click, or Return/Esc/Space (MenuCredKeys): back to the menu.
			if (pointer.Clicked || typed.Any(k => k is Return or Escape or Space))
				Reopen();
			return;
		}
		// While a button blinks, clicks are ignored.
		if (_blinking != FrontCommand.None)
		{
			_blinkMs -= elapsedMs;
			// The command latches only after the full 0.3 s, and any overshoot is dropped.
			if (_blinkMs <= 0) { Chosen = _blinking; _blinking = FrontCommand.None; }
			return;
		}
		// Once a command latches, further clicks do nothing until Reopen or ShowCredits clears it.
		if (Chosen == FrontCommand.None && pointer.Clicked)
		{
			var hit = Layout.FieldAt(pointer.X, pointer.Y);
			// Only a positive field number starts the cue and the blink.
			if (hit > 0)
			{
				_sounds?.Play(InterfaceSounds.Click);
				_blinking = (FrontCommand)hit;
				_blinkMs = BlinkMs;
			}
		}
	}

	/// <summary>
	/// MFC FVCUSTOM::BROWNPUSHBUTTON at the creator's grid: 206x24.
	/// </summary>
	public static ScreenSize ClassicButton { get; } = new(206, 24);

	private FrontCommand _blinking;
	private int _blinkMs;
}
