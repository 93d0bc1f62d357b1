using System;
using System.Collections.Generic;
using SDL;
using QUAVIRA.Launcher;
using static SDL.SDL3;

namespace QUAVIRA.Host.Sdl;

/// <summary>The launcher's window: an ARGB texture stretched over the whole window, waited on between
/// events — a setup tool draws only when asked to.</summary>
internal sealed unsafe class SdlLauncherSurface : ILauncherSurface, IDisposable
{
	/// <summary>
	/// Logical window size. With high pixel density the picture can be larger, e.g. 2560x1440 at
	/// 200%.
	/// </summary>
	public const int WindowWidth = 1280, WindowHeight = 720;

	private const byte LeftButton = 1;

	private readonly SDL_Window* _window;
	private readonly SDL_Renderer* _renderer;
	private SDL_Texture* _texture;
	private (int width, int height) _textureSize;

	public SdlLauncherSurface(string title)
	{
		// Video for the window and the event queue.
		if (!SDL_Init(SDL_InitFlags.SDL_INIT_VIDEO))
			throw new InvalidOperationException("SDL_Init: " + SDL_GetError());

		// HIGH_PIXEL_DENSITY makes the output size differ from the window size. That is why Size
		// and ToPixels convert between the two.
		_window = SDL3.SDL_CreateWindow(title, WindowWidth, WindowHeight, SDL_WindowFlags.SDL_WINDOW_RESIZABLE | SDL_WindowFlags.SDL_WINDOW_HIGH_PIXEL_DENSITY);
		_renderer = _window == null ? null : SDL_CreateRenderer(_window, (string)null);
		if (_window == null || _renderer == null)
			throw new InvalidOperationException("SDL window: " + SDL_GetError());

		// Keeps the 16:9 shape at three quarters of the starting size.
		SDL_SetWindowMinimumSize(_window, 960, 540);

		// The launcher's icon in the taskbar and the alt-tab switcher, the same one the game window carries.
		WindowIcon.Apply(_window);
	}

	internal SDL_Window* Window => _window;

	/// <summary>The picture's pixels — physical, not the logical size the window was asked for.</summary>
	public (int Width, int Height) Size
	{
		get
		{
			int w, h;
			SDL_GetRenderOutputSize(_renderer, &w, &h);
			// Clamped to 1, so a zero output size, such as a minimized window, never reaches
			// texture creation.
			return (Math.Max(1, w), Math.Max(1, h));
		}
	}

	public void Present(ReadOnlySpan<uint> pixels)
	{
		var size = Size;
		// The texture is remade only when the output size changes. The caller's pixels must match
		// Size at the time of the call.
		if (_texture == null || _textureSize != size)
		{
			if (_texture != null)
				SDL_DestroyTexture(_texture);

			// Pitch is width*4 bytes, since ARGB8888 has four bytes per pixel; 2560 wide gives
			// 10240.
			_texture = SDL_CreateTexture(_renderer, SDL_PixelFormat.SDL_PIXELFORMAT_ARGB8888, SDL_TextureAccess.SDL_TEXTUREACCESS_STREAMING, size.Width, size.Height);
			SDL_SetTextureScaleMode(_texture, SDL_ScaleMode.SDL_SCALEMODE_NEAREST);
			_textureSize = size;
		}

		fixed (uint* p = pixels)
			SDL_UpdateTexture(_texture, null, (nint)p, size.Width * 4);

		SDL_RenderClear(_renderer);
		SDL_RenderTexture(_renderer, _texture, null, null);
		SDL_RenderPresent(_renderer);
	}

	public IReadOnlyList<LauncherInput> Wait()
	{
		// The launcher runs on real events. Every event SDL_WaitEvent hands over is drained with SDL_PollEvent
		// straight after — a drag produces motions by the hundreds, and they come back as one batch.
		SDL_Event e;
		// A failed wait is treated as a close request, so the launcher loop ends rather than
		// spinning.
		if (!SDL_WaitEvent(&e))
			return new[] { (LauncherInput)new CloseRequested() };

		var inputs = new List<LauncherInput>();
		do
		{
			var input = ToInput(e);
			if (input != null)
				inputs.Add(input);
		} while (SDL_PollEvent(&e));

		// Never empty: a batch of unmapped events still asks for a redraw.
		return inputs.Count > 0 ? inputs : new[] { (LauncherInput)new SurfaceResized() };
	}

	public void TextInput(bool on)
	{
		if (on)
			SDL3.SDL_StartTextInput(_window);
		else
			SDL_StopTextInput(_window);
	}

	public string Clipboard() => SDL3.SDL_GetClipboardText();

	public Func<string, string, string> PickFolder => (title, start) => FolderDialog.Pick(_window, title, start);

	private LauncherInput ToInput(SDL_Event e)
	{
		switch ((SDL_EventType)e.type)
		{
			case SDL_EventType.SDL_EVENT_QUIT:
			case SDL_EventType.SDL_EVENT_WINDOW_CLOSE_REQUESTED:
				return new CloseRequested();

			case SDL_EventType.SDL_EVENT_WINDOW_RESIZED:
			case SDL_EventType.SDL_EVENT_WINDOW_PIXEL_SIZE_CHANGED:
				return new SurfaceResized();

			case SDL_EventType.SDL_EVENT_DROP_FILE:
				var path = NativeText.Utf8(e.drop.data);
				// An empty or unreadable drop is ignored.
				return path is { Length: > 0 } ? new PathDropped(path) : null;

			case SDL_EventType.SDL_EVENT_TEXT_INPUT:
				var text = NativeText.Utf8(e.text.text);
				return text is { Length: > 0 } ? new TextTyped(text) : null;

			case SDL_EventType.SDL_EVENT_MOUSE_BUTTON_DOWN:
				// Only the left button is reported; other buttons fall through to null.
				if (e.button.button == LeftButton)
				{
					var (px, py) = ToPixels(e.button.x, e.button.y);
					return new PointerPressed(px, py);
				}
				break;

			case SDL_EventType.SDL_EVENT_MOUSE_BUTTON_UP:
				if (e.button.button == LeftButton)
				{
					var (px, py) = ToPixels(e.button.x, e.button.y);
					return new PointerReleased(px, py);
				}
				break;

			case SDL_EventType.SDL_EVENT_MOUSE_MOTION:
				var (mx, my) = ToPixels(e.motion.x, e.motion.y);
				return new PointerMoved(mx, my);

			case SDL_EventType.SDL_EVENT_KEY_DOWN:
				// Keys with no mapping are dropped. Shift and Ctrl travel with the mapped key.
				return KeyOf(e.key.key, e.key.mod) is var key and not null
					? new KeyPressed(key.Value, (e.key.mod & SDL_Keymod.SDL_KMOD_SHIFT) != 0,
						(e.key.mod & SDL_Keymod.SDL_KMOD_CTRL) != 0)
					: null;
		}

		return null;
	}

	private static LauncherKey? KeyOf(SDL_Keycode key, SDL_Keymod mod)
	{
		switch (key)
		{
			case SDL_Keycode.SDLK_UP: return LauncherKey.Up;
			case SDL_Keycode.SDLK_DOWN: return LauncherKey.Down;
			case SDL_Keycode.SDLK_LEFT: return LauncherKey.Left;
			case SDL_Keycode.SDLK_RIGHT: return LauncherKey.Right;
			case SDL_Keycode.SDLK_RETURN:
			case SDL_Keycode.SDLK_KP_ENTER: return LauncherKey.Enter;
			case SDL_Keycode.SDLK_ESCAPE: return LauncherKey.Escape;
			case SDL_Keycode.SDLK_TAB: return LauncherKey.Tab;
			case SDL_Keycode.SDLK_BACKSPACE: return LauncherKey.Backspace;
			// Ctrl+V pastes.
			case SDL_Keycode.SDLK_V when (mod & SDL_Keymod.SDL_KMOD_CTRL) != 0: return LauncherKey.Paste;
			// Shift+Insert pastes too.
			case SDL_Keycode.SDLK_INSERT when (mod & SDL_Keymod.SDL_KMOD_SHIFT) != 0: return LauncherKey.Paste;
		}

		return null;
	}

	/// <summary>The pointer reported in window coordinates; the picture is drawn in pixels — HiDPI scales one up.</summary>
	private (int x, int y) ToPixels(float x, float y)
	{
		int windowWidth, windowHeight;
		SDL_GetWindowSize(_window, &windowWidth, &windowHeight);
		var (width, height) = Size;
		// Example: a 1280-wide window with 2560 output pixels maps x=100.5 to floor(201)=201.
		// Max(1, …) avoids dividing by a zero window size.
		return ((int)MathF.Floor(x * width / Math.Max(1, windowWidth)), (int)MathF.Floor(y * height / Math.Max(1, windowHeight)));
	}

	public void Dispose()
	{
		if (_texture != null)
			SDL_DestroyTexture(_texture);

		// The texture belongs to the renderer, so it goes first.
		SDL_DestroyRenderer(_renderer);
		SDL_DestroyWindow(_window);
	}
}
