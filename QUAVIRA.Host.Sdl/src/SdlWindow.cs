using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using SDL;
using QUAVIRA.Host.Common;
using QUAVIRA.HostApi;
using QUAVIRA.Runner.Menus;

namespace QUAVIRA.Host.Sdl;

/// <summary>
/// A window of the game's own in the runner's loop: shows the frames it is given and gathers the
/// keyboard and the mouse for the game to read.
/// </summary>
internal sealed class SdlWindow : IHostWindow, IDisposable
{
	/// <summary>Whether ESC ends the game, as closing the window does: on unless turned off.</summary>
	public bool EscapeQuits { get; set; } = true;

	/// <summary>
	/// Starts SDL's video and opens a window titled <paramref name="title"/>, its size in screen
	/// units, made for the GPU when <paramref name="forGpu"/> and full screen when
	/// <paramref name="fullScreen"/>.
	/// </summary>
	/// <param name="forGpu">
	/// When the display is drawn by the GPU, the window is made resizable and at the display's full
	/// pixel density.
	/// </param>
	public unsafe SdlWindow(
		string title, int width, int height, bool forGpu = false, bool fullScreen = false
	)
	{
		if (!SDL3.SDL_Init(SDL_InitFlags.SDL_INIT_VIDEO))
			throw new InvalidOperationException("SDL_Init: " + SDL3.SDL_GetError());

		SDL_WindowFlags flags = forGpu
			? SDL_WindowFlags.SDL_WINDOW_RESIZABLE | SDL_WindowFlags.SDL_WINDOW_HIGH_PIXEL_DENSITY
			: 0;

		flags |= fullScreen ? SDL_WindowFlags.SDL_WINDOW_FULLSCREEN : 0;

		_window = SDL3.SDL_CreateWindow(title, width, height, flags);

		if ((nint) _window == 0)
			throw new InvalidOperationException("SDL window: " + SDL3.SDL_GetError());

		WindowIcon.Apply(_window);
		// Default settings are bound at once, so the bindings are never null before the first
		// frame.
		BindKeys(new());
	}

	/// <summary>The SDL handle itself, for what draws into the window from outside this file.</summary>
	internal unsafe SDL_Window* Handle => _window;

	/// <summary>
	/// How big it is, in screen units: the mouse's units, and what it was asked for unless a
	/// change of scale has doubled the pixels behind it.
	/// </summary>
	public unsafe (int Width, int Height) Size
	{
		get
		{
			int width, height;

			SDL3.SDL_GetWindowSize(_window, &width, &height);

			return (Width: width, Height: height);
		}
	}

	/// <summary>
	/// How big it is, in the pixels of the ground the screen is drawn on, which the mouse's units are
	/// this many times of, more on a display scaled up for being read at this distance.
	/// </summary>
	public unsafe (int Width, int Height) Pixels
	{
		get
		{
			int width, height;

			SDL3.SDL_GetWindowSizeInPixels(_window, &width, &height);

			return (Width: width, Height: height);
		}
	}

	/// <summary>How often its display is redrawn, a second, which is all the frame rate can usefully be.</summary>
	public unsafe float RefreshRate
	{
		get
		{
			SDL_DisplayMode* mode = SDL3.SDL_GetCurrentDisplayMode(
				SDL3.SDL_GetDisplayForWindow(_window)
			);

			// Zero when SDL cannot report the display's mode.
			return mode == null ? 0 : mode->refresh_rate;
		}
	}

	/// <summary>Whether the system cursor is shown at all.</summary>
	public void SystemCursor(bool shown)
	{
		if (shown)
			SDL3.SDL_ShowCursor();

		else
			SDL3.SDL_HideCursor();
	}

	/// <summary>Where the cursor is, in the units its picture is drawn in.</summary>
	/// <remarks>
	/// The window may be shown at twice what it asked for, on a screen scaled up, where one screen unit
	/// is two pixels: the mouse comes back in pixels then, so what it was asked for is recovered here.
	/// </remarks>
	public (int X, int Y) MousePixel
	{
		get
		{
			(int Width, int Height) size = Size;
			(int Width, int Height) shown = Pixels;

			// Mouse units are scaled by pixels per screen unit: a window of 800 by 600 units over
			// 1600 by 1200 pixels turns a mouse at 100, 50 into 200, 100. A zero size, as when
			// minimised, skips the scaling to avoid dividing by zero.
			return size is { Width: > 0, Height: > 0 }
				? (MouseX * shown.Width / size.Width, MouseY * shown.Height / size.Height)
				: (MouseX, MouseY);
		}
	}

	/// <summary>Shows <paramref name="picture"/>, stretched to the window.</summary>
	/// <returns>False when the user has closed the window.</returns>
	public bool Present(Framebuffer picture)
	{
		// Events are read before the frame is shown, and the frame is shown even when the window
		// has just been closed.
		bool open = PollEvents();

		Show(picture);

		return open;
	}

	/// <summary>Replaces the keys the window reports, canonicalising their names while it does.</summary>
	public void BindKeys(KeySettings keys) =>
		_bindings = new(
			keys,
			name =>
			{
				SDL_Scancode code = SDL3.SDL_GetScancodeFromName(name);

				// Zero is SDL's unknown scan code: a name SDL does not recognise gets no canonical
				// name and no entry in _codes.
				if (code == 0)
					return null;

				string canonical = NameOf(code);

				// Keyed by the canonical name, so every spelling SDL accepts for one key ends up
				// on the same scan code for IsHeld.
				_codes[canonical] = code;

				return canonical;
			}
		);

	/// <summary>SDL's name for a key, remembered once it has been asked for.</summary>
	private string NameOf(SDL_Scancode code) =>
		_keyNames.TryGetValue(code, out string name)
			? name
			: _keyNames[code] = SDL3.SDL_GetScancodeName(code) ?? "";

	private readonly Dictionary<SDL_Scancode, string> _keyNames = [];

	/// <summary>The scan code behind each name the bindings were given, for asking whether it is held.</summary>
	private readonly Dictionary<string, SDL_Scancode> _codes = [];

	/// <summary>Whether the key a name says is down this frame.</summary>
	private unsafe bool IsHeld(string name) =>
		_codes.TryGetValue(name, out SDL_Scancode code)
			&& SDL3.SDL_GetKeyboardState(null)[(int)code];

	private readonly StringBuilder _typed = new();
	private readonly StringBuilder _text = new();

	private readonly List<MenuKey> _menuKeys = [];

	/// <summary>Reads the pending events, queuing this frame's keystrokes.</summary>
	/// <returns>False when the window has been closed.</returns>
	public unsafe bool PollEvents()
	{
		bool open = true;

		SDL_Event e;

		while (SDL3.SDL_PollEvent(&e))
		{
			// This test runs first, so while EscapeQuits is on an ESC press (key code 27) only
			// closes the window and is never queued as a typed character, a menu Abort or a
			// binding.
			if (
				e.type == (uint)SDL_EventType.SDL_EVENT_QUIT
				|| (
					EscapeQuits
					&& e.type == (uint)SDL_EventType.SDL_EVENT_KEY_DOWN
					&& e.key.key == (SDL_Keycode)27
				)
			)
				open = false;

			else if (
				e.type == (uint)SDL_EventType.SDL_EVENT_KEY_DOWN
				&& e.key.scancode == SDL_Scancode.SDL_SCANCODE_F12
				&& (e.key.mod & SDL_Keymod.SDL_KMOD_CTRL) != 0
			)
				_reportAsked |= !e.key.repeat;

			else if (
				e.type == (uint)SDL_EventType.SDL_EVENT_KEY_DOWN
				&& e.key.scancode is SDL_Scancode.SDL_SCANCODE_F11 or SDL_Scancode.SDL_SCANCODE_F10
				&& (e.key.mod & SDL_Keymod.SDL_KMOD_CTRL) != 0
			)
			{
				bool fresh = !e.key.repeat;

				_markAsked |= fresh && e.key.scancode == SDL_Scancode.SDL_SCANCODE_F11;

				_inspectAsked |= fresh && e.key.scancode == SDL_Scancode.SDL_SCANCODE_F10;
			}

			else if (e.type == (uint)SDL_EventType.SDL_EVENT_KEY_DOWN && TookPauseKey(e.key))
				continue;

			else if (e.type == (uint)SDL_EventType.SDL_EVENT_KEY_DOWN)
			{
				// Menu keys and typed characters are queued for held repeats too; the chord name,
				// the menu request and the bindings below are read only on the first press.
				MenuKey menu = MenuKeyOf(e.key.scancode);

				if (menu != 0)
					_menuKeys.Add(menu);

				Type(e.key);

				if (!e.key.repeat)
				{
					// Each fresh press overwrites this, so only the last chord struck in a frame
					// is left for TakeKeyName.
					_keyName = ChordOf(e.key);

					_menuAsked |= _bindings.OpensMenu(NameOf(e.key.scancode));

					KeyDown(e);
				}
			}

			else if (e.type == (uint)SDL_EventType.SDL_EVENT_TEXT_INPUT)
				_text.Append(Utf8(e.text.text));

			else if (e.type == (uint)SDL_EventType.SDL_EVENT_MOUSE_WHEEL)
				_wheel += e.wheel.y;

			else if (e.type == (uint)SDL_EventType.SDL_EVENT_MOUSE_MOTION)
			{
				MouseX = (int)e.motion.x;
				MouseY = (int)e.motion.y;

				_moveX += e.motion.xrel;
				_moveY += e.motion.yrel;
			}

			else if (
				e.type == (uint)SDL_EventType.SDL_EVENT_MOUSE_BUTTON_DOWN
				&& e.button.button == LeftButton
			)
			{
				MouseX = (int)e.button.x;
				MouseY = (int)e.button.y;
				_clicked = true;
				_leftWentDown = _leftHeld = true;
			}

			else if (
				e.type == (uint)SDL_EventType.SDL_EVENT_MOUSE_BUTTON_DOWN
				&& e.button.button == RightButton
			)
			{
				MouseX = (int)e.button.x;
				MouseY = (int)e.button.y;
				_rightClicked = true;
				_rightWentDown = _rightHeld = true;
			}

			else if (
				e.type == (uint)SDL_EventType.SDL_EVENT_MOUSE_BUTTON_UP
				&& e.button.button is LeftButton or RightButton
			)
			{
				// A release clears only its own button's held flag; the went-down flags stay set
				// until TakePointer, so a press and release inside one frame still reports the
				// press.
				_leftHeld &= e.button.button != LeftButton;

				_rightHeld &= e.button.button != RightButton;
			}
		}

		return open;
	}

	/// <summary>
	/// SDL's UTF-8 C string as a <see cref="string"/>: the bytes before the NUL, read as the
	/// encoding they say they are instead of being taken one to a character.
	/// </summary>
	private static unsafe string Utf8(byte* text)
	{
		int length = 0;

		// Counting stops at the first NUL; a null pointer gives the empty string.
		while (text != null && text[length] != 0)
			length++;

		return text == null ? "" : Encoding.UTF8.GetString(text, length);
	}

	/// <summary>
	/// The character this key types under the current modifiers, queued for the running game:
	/// SDL names the key the key rather than the character, so the capitals and the symbols the
	/// command prompt accepts are worked out here.
	/// </summary>
	private void Type(SDL_KeyboardEvent key)
	{
		// Bits 1 and 2 are SDL's left and right Shift; 4096 is its Num Lock bit and 8192 its Caps
		// Lock bit.
		bool shift = ((int)key.mod & 3) != 0;

		byte typed = KeyStrokes.Of(VirtualKey(key, ((int)key.mod & 4096) != 0), shift, ((int)key.mod & 8192) != 0);

		// a held key repeats, all but Enter and Escape.
		if (typed != 0 && (!key.repeat || (typed != 13 && typed != 27)))
			_typed.Append((char)typed);
	}

	/// <summary>
	/// The Windows virtual-key code of the key an event says was struck: a letter from SDL's sense
	/// of the key under the layout, the rest from the key as it is on the keyboard.  The numpad's 5
	/// is Clear, and then only without Num Lock.
	/// </summary>
	private static int VirtualKey(SDL_KeyboardEvent key, bool numLock)
	{
		int sense = (int)key.key;

		// A letter is taken from the key code first, so a layout that moves the letters reports
		// the letter the layout gives; the scan code is only the fallback.
		if (sense is >= 'a' and <= 'z')
			return sense - 'a' + 'A';

		return key.scancode switch
		{
			>= SDL_Scancode.SDL_SCANCODE_A and <= SDL_Scancode.SDL_SCANCODE_Z
				=> (int)key.scancode - (int)SDL_Scancode.SDL_SCANCODE_A + 'A',

			>= SDL_Scancode.SDL_SCANCODE_1 and <= SDL_Scancode.SDL_SCANCODE_9 =>
				(int)key.scancode - (int)SDL_Scancode.SDL_SCANCODE_1 + '1',

			SDL_Scancode.SDL_SCANCODE_0 => '0',

			SDL_Scancode.SDL_SCANCODE_BACKSPACE => 8,

			SDL_Scancode.SDL_SCANCODE_RETURN => 13,

			SDL_Scancode.SDL_SCANCODE_ESCAPE => 27,

			SDL_Scancode.SDL_SCANCODE_SPACE => 32,

			SDL_Scancode.SDL_SCANCODE_SEMICOLON => 0xBA,

			SDL_Scancode.SDL_SCANCODE_EQUALS => 0xBB,

			SDL_Scancode.SDL_SCANCODE_COMMA => 0xBC,

			SDL_Scancode.SDL_SCANCODE_MINUS => 0xBD,

			SDL_Scancode.SDL_SCANCODE_PERIOD => 0xBE,

			SDL_Scancode.SDL_SCANCODE_SLASH => 0xBF,

			SDL_Scancode.SDL_SCANCODE_GRAVE => 0xC0,

			SDL_Scancode.SDL_SCANCODE_LEFTBRACKET => 0xDB,

			SDL_Scancode.SDL_SCANCODE_BACKSLASH => 0xDC,

			SDL_Scancode.SDL_SCANCODE_RIGHTBRACKET => 0xDD,

			SDL_Scancode.SDL_SCANCODE_APOSTROPHE => 0xDE,

			SDL_Scancode.SDL_SCANCODE_KP_5 => numLock ? 0 : 12,

			SDL_Scancode.SDL_SCANCODE_KP_ENTER => 13,

			_ => 0,
		};
	}

	/// <summary>
	/// A key going down, not a repeat: what the bindings make of it, and otherwise the camera's
	/// function keys.
	/// </summary>
	private void KeyDown(SDL_Event e)
	{
		/* where the run paused, recorded the time later keys of the same chord are measured
		 * against, so a key meant for the screen it pauses is handed on rather than struck too. */
		WalkKeyDownNs ??= e.key.timestamp;

		_trapKey |= _bindings.Disarms(NameOf(e.key.scancode));
		_fightClockKey |= _bindings.SwitchesFightClock(NameOf(e.key.scancode));
		_passKey |= _bindings.Passes(NameOf(e.key.scancode));
		_centerViewKey |= _bindings.CentersView(NameOf(e.key.scancode));

		// Commands from the camera's keys are kept apart so TakeCommands can drop them while the
		// camera flies.
		if (CameraScancodes.Contains(e.key.scancode))
			_cameraKeyCommands |= _bindings.PressedCommands(NameOf(e.key.scancode));

		else
			_commands |= _bindings.PressedCommands(NameOf(e.key.scancode));

		// A hot key returns before the camera switch, so a function key the bindings claim does
		// not also change the camera.
		WalkHotKey hot = _bindings.HotKey(NameOf(e.key.scancode));

		if (hot != 0)
		{
			_hotKey = hot;
			return;
		}

		// Any other key leaves the last camera choice standing until TakeCameraKey clears it.
		_cameraKey = e.key.scancode switch
		{
			SDL_Scancode.SDL_SCANCODE_F7 => CameraMode.Party,

			SDL_Scancode.SDL_SCANCODE_F8 => CameraMode.Overhead,

			SDL_Scancode.SDL_SCANCODE_F9 => CameraMode.Behind,

			SDL_Scancode.SDL_SCANCODE_F10 => CameraMode.Free,

			_ => _cameraKey,
		};
	}

	/// <summary>What key of the context menu a pressed scan code stands for, if any.</summary>
	private static MenuKey MenuKeyOf(SDL_Scancode code) =>
		code switch
		{
			SDL_Scancode.SDL_SCANCODE_UP => MenuKey.Up,

			SDL_Scancode.SDL_SCANCODE_LEFT => MenuKey.Left,

			SDL_Scancode.SDL_SCANCODE_DOWN => MenuKey.Down,

			SDL_Scancode.SDL_SCANCODE_RIGHT => MenuKey.Right,

			SDL_Scancode.SDL_SCANCODE_RETURN or SDL_Scancode.SDL_SCANCODE_KP_ENTER => MenuKey.Enter,

			SDL_Scancode.SDL_SCANCODE_ESCAPE or SDL_Scancode.SDL_SCANCODE_BACKSPACE => MenuKey.Back,

			_ => 0,
		};

	/// <summary>Whether Ctrl F12 was pressed since the last frame.</summary>
	public bool TakeReportAsked()
	{
		bool asked = _reportAsked;

		_reportAsked = false;

		return asked;
	}

	/// <summary>Whether Ctrl F11 was pressed since the last frame.</summary>
	public bool TakeMarkAsked()
	{
		bool asked = _markAsked;

		_markAsked = false;

		return asked;
	}

	/// <summary>Whether Ctrl F10 was pressed since the last frame.</summary>
	public bool TakeInspectAsked()
	{
		bool asked = _inspectAsked;

		_inspectAsked = false;

		return asked;
	}

	/// <summary>Whether the key that opens the menu was pressed since the last frame.</summary>
	public bool TakeMenuAsked()
	{
		bool asked = _menuAsked;

		_menuAsked = false;

		return asked;
	}

	/// <summary>The context menu's keys pressed since the last these were taken for.</summary>
	public IReadOnlyList<MenuKey> TakeMenuKeys()
	{
		// A copy is handed back, so clearing the queue does not empty what the caller holds.
		MenuKey[] keys = [.. _menuKeys];

		_menuKeys.Clear();

		return keys;
	}

	/// <summary>The key press name the bindings are read through, taken out while it is read.</summary>
	public string TakeKeyName()
	{
		string? name = _keyName;

		_keyName = null;

		return name;
	}

	/// <summary>Forgets every input gathered so far, for the screen that follows.</summary>
	/// <remarks>The mouse buttons held stay held, and where the mouse is stays.</remarks>
	public void ForgetInput()
	{
		// Only what was gathered is cleared; the held buttons and the mouse position are kept, as
		// the remarks say.
		_menuKeys.Clear();
		_keyName = null;
		_markAsked = _inspectAsked = _settingsAsked = false;
		_lookAsked = false;
		_menuAsked = _clicked = _trapKey = _fightClockKey = _passKey = _centerViewKey = false;
		_leftWentDown = _rightWentDown = false;
		_commands = _cameraKeyCommands = 0;
		_hotKey = 0;
		_moveX = _moveY = 0f;
		_typed.Clear();
		_text.Clear();
		_rightClicked = false;
		_cameraKey = null;
		_wheel = 0f;
	}

	/// <summary>Asks the window to be the size said: it may not comply, being a request.</summary>
	public unsafe void Resize(int width, int height) =>
		SDL3.SDL_SetWindowSize(_window, width, height);

	/// <summary>Puts the window full screen, or takes it back off.</summary>
	/// <remarks>
	/// A request as <see cref="Resize"/> is: to the window manager it is asked, and may be
	/// declined, but obeying is what it is asked for, and works.
	/// </remarks>
	public unsafe void FullScreen(bool on) =>
		SDL3.SDL_SetWindowFullscreen(_window, on);

	/// <summary>Where the mouse is, in the units its buffer is drawn in.</summary>
	public int MouseX { get; private set; }

	/// <summary>Where the mouse is, in the units its buffer is drawn in.</summary>
	public int MouseY { get; private set; }

	/// <summary>
	/// Which mouse buttons there are to be counted as pressed or not, taken: through their own readings
	/// rather than SDL's flags, which a press of one is what sets and a release resets.
	/// </summary>
	public PointerButtons TakePointer()
	{
		PointerButtons pointer = 0
			| (_leftWentDown ? PointerButtons.LeftPressed : 0)
			| (_rightWentDown ? PointerButtons.RightPressed : 0)
			| (_leftHeld ? PointerButtons.LeftHeld : 0)
			| (_rightHeld ? PointerButtons.RightHeld : 0);

		_leftWentDown = _rightWentDown = false;

		return pointer;
	}

	/// <summary>The characters the user has typed since the last this was taken for.</summary>
	public string TakeText()
	{
		string text = _text.ToString();

		_text.Clear();

		return text;
	}

	/// <summary>Starts the window gathering the characters it is typed as typed ones.</summary>
	/// <remarks>
	/// SDL's keyboard events give keys rather than characters, and the one it has for a key is the one
	/// of its basic form: the shift that makes a capital is not carried, where the text event is by
	/// which the prompt learns what a key is in order to be driven by it.
	/// </remarks>
	public unsafe void TextInput(bool on)
	{
		if (on)
			SDL3.SDL_StartTextInput(_window);

		else
			SDL3.SDL_StopTextInput(_window);

		// Text queued under the earlier setting is dropped either way.
		_text.Clear();
	}

	/// <summary>Whether the right mouse button has been pressed since the last this was asked.</summary>
	public bool TakeRightClick()
	{
		bool pressed = _rightClicked;

		_rightClicked = false;

		return pressed;
	}

	/// <summary>Whether the left mouse button has been pressed since the last time this was asked.</summary>
	public bool TakeClick()
	{
		bool pressed = _clicked;

		_clicked = false;

		return pressed;
	}

	/// <summary>Which camera mode a key for one was struck since the last this was asked, if any.</summary>
	/// <remarks>The function keys F7 to F10, unless the bindings make the key a hot key.</remarks>
	public CameraMode? TakeCameraKey()
	{
		CameraMode? mode = _cameraKey;

		_cameraKey = null;

		return mode;
	}

	/// <summary>Which of the actions both games desire had a key or a button struck since the last this was taken for.</summary>
	public WalkHotKey TakeHotKey()
	{
		WalkHotKey hot = _hotKey;

		_hotKey = 0;

		return hot;
	}

	/// <summary>How many notches the wheel has been turned, since the last this was asked.</summary>
	public float TakeWheel()
	{
		float turned = _wheel;

		_wheel = 0f;

		return turned;
	}

	/// <summary>Which of the camera's keys are down this frame.</summary>
	/// <remarks>
	/// SDL's scan codes rather than its key codes: one name, the physical key, where a key code is a
	/// letter and what the letter produces is a question the keyboard's layout has its own answer to.
	/// </remarks>
	public unsafe CameraKeys HeldCameraKeys()
	{
		SDLBool* keys = SDL3.SDL_GetKeyboardState(null);

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		bool Down(SDL_Scancode code) => keys[(int)code];

		return new(
			Down(SDL_Scancode.SDL_SCANCODE_W),
			Down(SDL_Scancode.SDL_SCANCODE_S),
			Down(SDL_Scancode.SDL_SCANCODE_A),
			Down(SDL_Scancode.SDL_SCANCODE_D),
			Down(SDL_Scancode.SDL_SCANCODE_E),
			Down(SDL_Scancode.SDL_SCANCODE_Q),
			Down(SDL_Scancode.SDL_SCANCODE_LEFT),
			Down(SDL_Scancode.SDL_SCANCODE_RIGHT),
			Down(SDL_Scancode.SDL_SCANCODE_UP) || Down(SDL_Scancode.SDL_SCANCODE_PAGEUP),
			Down(SDL_Scancode.SDL_SCANCODE_DOWN) || Down(SDL_Scancode.SDL_SCANCODE_PAGEDOWN),
			Down(SDL_Scancode.SDL_SCANCODE_LSHIFT) || Down(SDL_Scancode.SDL_SCANCODE_RSHIFT),
			Down(SDL_Scancode.SDL_SCANCODE_MINUS),
			Down(SDL_Scancode.SDL_SCANCODE_EQUALS),
			Down(SDL_Scancode.SDL_SCANCODE_LEFTBRACKET),
			Down(SDL_Scancode.SDL_SCANCODE_RIGHTBRACKET)
		);
	}

	/// <summary>The characters the user has typed since the last this was taken for.</summary>
	public string TakeTyped()
	{
		string typed = _typed.ToString();

		_typed.Clear();

		return typed;
	}

	/// <summary>
	/// The walk's half of what the user is holding right now: its own keys, the override's, which is
	/// once and for all, and the mouse's buttons as the fight keeps them.
	/// </summary>
	public WalkButtons TakePressedKeys()
	{
		WalkButtons pressed = 0
			| (_trapKey ? WalkButtons.Disarm : 0)
			| (_fightClockKey ? WalkButtons.FightClock : 0)
			| (_passKey ? WalkButtons.Pass : 0)
			| (_centerViewKey ? WalkButtons.CenterView : 0);

		_trapKey = _fightClockKey = _passKey = _centerViewKey = false;

		return pressed;
	}

	/// <summary>How far the mouse has been moved since the last this was asked.</summary>
	/// <remarks>
	/// A frame can be far shorter than one move of the mouse, where SDL would need a whole move to
	/// have to hand over, so what is handed over is rounded towards zero and what is left carries
	/// on for the next.
	/// </remarks>
	public (short X, short Y) TakeMouseMotion()
	{
		// Motion is handed over in whole units and the fraction carries on: 2.7 hands over 2 and
		// keeps 0.7, and -1.4 hands over -1 and keeps -0.4.
		float x = MathF.Truncate(_moveX);
		float y = MathF.Truncate(_moveY);

		_moveX -= x;
		_moveY -= y;

		// The sum is clamped to the short range, so a huge move saturates instead of wrapping.
		return ((short)Math.Clamp(x, short.MinValue, short.MaxValue), (short)Math.Clamp(y, short.MinValue, short.MaxValue));
	}

	/// <summary>The time the chord that was pressed to pause was pressed at, recorded when it paused.</summary>
	/// <remarks>
	/// SDL's clock, the event's own timestamp, which is what keyboard autorepeat rides rather
	/// than when it was handled.
	/// </remarks>
	private ulong? WalkKeyDownNs { get; set; }

	/// <summary>
	/// How long ago (by SDL's clock) the key behind the window's press of an action was pressed, taken
	/// so a key meant for what it paused is not also answered by that screen.
	/// </summary>
	public ulong? TakeKeyDownNsAgo()
	{
		ulong? since = WalkKeyDownNs;

		WalkKeyDownNs = null;

		// The timestamp and SDL_GetTicksNS share SDL's nanosecond clock, so the difference is how
		// long ago the first fresh press since the last take was made.
		return since is ulong since_
			? SDL3.SDL_GetTicksNS() - since_
			: null;
	}

	/// <summary>
	/// The scan codes of the camera's own keys: what the bindings make of them when pressed is kept
	/// apart, for a camera that flies takes them for itself.
	/// </summary>
	private static readonly IReadOnlySet<SDL_Scancode> CameraScancodes =
		new HashSet<SDL_Scancode>
		{
			SDL_Scancode.SDL_SCANCODE_W,
			SDL_Scancode.SDL_SCANCODE_S,
			SDL_Scancode.SDL_SCANCODE_A,
			SDL_Scancode.SDL_SCANCODE_D,
			SDL_Scancode.SDL_SCANCODE_E,
			SDL_Scancode.SDL_SCANCODE_Q,
			SDL_Scancode.SDL_SCANCODE_LEFT,
			SDL_Scancode.SDL_SCANCODE_RIGHT,
			SDL_Scancode.SDL_SCANCODE_UP,
			SDL_Scancode.SDL_SCANCODE_PAGEUP,
			SDL_Scancode.SDL_SCANCODE_DOWN,
			SDL_Scancode.SDL_SCANCODE_PAGEDOWN,
			SDL_Scancode.SDL_SCANCODE_LSHIFT,
			SDL_Scancode.SDL_SCANCODE_RSHIFT,
			SDL_Scancode.SDL_SCANCODE_MINUS,
			SDL_Scancode.SDL_SCANCODE_EQUALS,
			SDL_Scancode.SDL_SCANCODE_LEFTBRACKET,
			SDL_Scancode.SDL_SCANCODE_RIGHTBRACKET,
		};

	/// <summary>Puts the frame on the screen.</summary>
	public unsafe void Show(Framebuffer picture)
	{
		// The renderer is made on the first frame shown.
		if ((nint) _renderer == 0)
			_renderer = SDL3.SDL_CreateRenderer(_window, (string?) null);

		// The texture is rebuilt only when the frame's size changes; otherwise the same one is
		// refilled each frame.
		if ((nint) _texture == 0 || _textureWidth != picture.Width || _textureHeight != picture.Height)
		{
			if ((nint) _texture != 0)
				SDL3.SDL_DestroyTexture(_texture);

			// RGBA, as the frame's own bytes are laid: one byte a channel, red first.
			_texture = SDL3.SDL_CreateTexture(
				_renderer,
				SDL_PixelFormat.SDL_PIXELFORMAT_ABGR8888,
				SDL_TextureAccess.SDL_TEXTUREACCESS_STREAMING,
				picture.Width,
				picture.Height
			);

			(_textureWidth, _textureHeight) = (picture.Width, picture.Height);
		}

		// Either creation may have failed above; both are checked here before anything is drawn.
		if ((nint) _renderer == 0 || (nint) _texture == 0)
			throw new InvalidOperationException("SDL renderer: " + SDL3.SDL_GetError());

		// The row pitch is four bytes a pixel, so Rgba must hold at least Width times Height times
		// 4 bytes.
		fixed (byte* pixels = picture.Rgba)
			SDL3.SDL_UpdateTexture(_texture, null, (nint) pixels, picture.Width * 4);

		// the picture is stretched to fill the window.
		SDL3.SDL_RenderClear(_renderer);
		SDL3.SDL_RenderTexture(_renderer, _texture, null, null);
		SDL3.SDL_RenderPresent(_renderer);
	}

	/// <summary>Which of the walking commands both games desire are held down right now.</summary>
	public WalkButtons HeldWalkButtons() => _bindings.Held(IsHeld);

	/// <summary>Whether one of the keys or buttons that stand for the Safe Mode command is being held.</summary>
	public bool SafeModeOverrideHeld() => _bindings.OverrideHeld(IsHeld);

	/// <summary>Lets go of the texture, the renderer and the window, and of SDL itself.</summary>
	public unsafe void Dispose()
	{
		// Texture, then renderer, then window, then SDL: each is released before what it belongs
		// to.
		if ((nint) _texture != 0)
			SDL3.SDL_DestroyTexture(_texture);

		if ((nint) _renderer != 0)
			SDL3.SDL_DestroyRenderer(_renderer);

		SDL3.SDL_DestroyWindow(_window);
		SDL3.SDL_Quit();
	}

	private readonly unsafe SDL_Window* _window;
	private unsafe SDL_Renderer* _renderer;
	private unsafe SDL_Texture* _texture;
	private int _textureWidth, _textureHeight;
	/// <summary>
	/// SDL numbers the left button 1 and the right button 3.
	/// </summary>
	private const byte LeftButton = 1;
	private const byte RightButton = 3;
	private bool _clicked, _leftHeld, _rightHeld, _leftWentDown, _rightWentDown,
		_trapKey,
		_fightClockKey,
		_passKey,
		_centerViewKey;
	private WalkCommands _commands, _cameraKeyCommands;
	private float _moveX, _moveY;
	private bool _rightClicked;
	private CameraMode? _cameraKey;
	private WalkHotKey _hotKey;
	private float _wheel;
	private bool _menuAsked, _reportAsked, _markAsked, _inspectAsked, _settingsAsked, _lookAsked;
	private string? _keyName;

	/// <summary>Whether the chord a press was made with was one this window was to pause over.</summary>
	private bool TookPauseKey(SDL_KeyboardEvent key)
	{
		string chord = ChordOf(key);
		bool settings = _bindings.OpensSettings(chord);
		bool look = _bindings.TogglesLook(chord);

		if (!settings && !look)
			return false;

		// A held repeat still swallows the key but does not ask again or replace the name.
		if (!key.repeat)
			(_settingsAsked, _lookAsked, _keyName) = (_settingsAsked || settings, _lookAsked || look, chord);

		return true;
	}

	/// <summary>The chord a key was struck with, its modifiers spelled the way the bindings read them.</summary>
	/// <remarks>A modifier key struck on its own is named by itself alone.</remarks>
	private string ChordOf(SDL_KeyboardEvent key)
	{
		string name = NameOf(key.scancode);
		SDL_Scancode code = key.scancode;

		// Ctrl, Shift, Alt and GUI keys on their own are named bare, so pressing Ctrl alone does
		// not read as Ctrl combined with itself.
		return code is >= SDL_Scancode.SDL_SCANCODE_LCTRL and <= SDL_Scancode.SDL_SCANCODE_RGUI
			? name
			: KeySettings.Chord((key.mod & SDL_Keymod.SDL_KMOD_CTRL) != 0, (key.mod & SDL_Keymod.SDL_KMOD_ALT) != 0, name);
	}

	/// <summary>Whether the chord that opens the settings was pressed since the last frame.</summary>
	public bool TakeSettingsAsked()
	{
		bool asked = _settingsAsked;

		_settingsAsked = false;

		return asked;
	}

	/// <summary>Whether the chord that toggles looking was pressed since the last frame.</summary>
	public bool TakeLookAsked()
	{
		bool asked = _lookAsked;

		_lookAsked = false;

		return asked;
	}

	/// <summary>The walking commands pressed since the last this was taken, and those held now; the pressed ones cleared.</summary>
	/// <remarks>
	/// While the camera flies, its keys are its own: neither held nor pressed do they count as
	/// commands for the hero.
	/// </remarks>
	public WalkCommands TakeCommands(bool cameraFlies)
	{
		// While flying, a held name that maps to a camera scan code counts as not held, so the
		// hero's commands skip it.
		WalkCommands held = _bindings.HeldCommands(
			name => IsHeld(name)
				&& (!cameraFlies || !_codes.TryGetValue(name, out SDL_Scancode code) || !CameraScancodes.Contains(code))
		);
		// Pressed commands from the camera's keys are dropped while flying but cleared all the
		// same, so they do not fire once the flight ends.
		WalkCommands commands = _commands | (cameraFlies ? 0 : _cameraKeyCommands) | held;

		_commands = _cameraKeyCommands = 0;

		return commands;
	}

	/// <summary>What each of the actions is taken for: the two games' shared ones.</summary>
	private KeyBindings _bindings;
}

/// <summary>What a run reports its modifier keys held down by, read straight from the windows key state where they have one.</summary>
internal static partial class StartKeys
{
	/// <summary>The virtual key code of either shift key.</summary>
	private const int VkShift = 0x10;

	/// <summary>
	/// Whether a shift key is held down right now, checked the way each platform asks it: through the window
	/// system rather than the console input, which on a detached Windows run carries no keyboard.
	/// </summary>
	public static bool ShiftHeld()
	{
		// The high bit of the returned short is set while the key is down.
		if (OperatingSystem.IsWindows())
			return (GetAsyncKeyState(VkShift) & 0x8000) != 0;

		// Off Windows, SDL's video must be running before it can report the modifier state; if it
		// cannot start, Shift counts as not held.
		if (!SDL3.SDL_Init(SDL_InitFlags.SDL_INIT_VIDEO))
			return false;

		// Pumping refreshes SDL's keyboard state, so the modifier state reflects the keys as they
		// are now.
		SDL3.SDL_PumpEvents();

		return (SDL3.SDL_GetModState() & SDL_Keymod.SDL_KMOD_SHIFT) != 0;
	}

	/// <summary>The state of one virtual key, its high bit set while the key is down.</summary>
	[LibraryImport("user32.dll")]
	private static partial short GetAsyncKeyState(int key);
}
