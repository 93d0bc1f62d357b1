using System.IO;
using SDL;
using static SDL.SDL3;

namespace QUAVIRA.Host.Sdl;

/// <summary>The program's icon, shipped as the embedded <c>icon.png</c>, put on a window for the taskbar and
/// the alt-tab switcher.</summary>
internal static unsafe class WindowIcon
{
	public static void Apply(SDL_Window* window)
	{
		using var stream = typeof(WindowIcon).Assembly.GetManifestResourceStream("icon.png")
			?? throw new FileNotFoundException("the window icon is not embedded");
		var png = new byte[stream.Length];
		stream.ReadExactly(png);
		fixed (byte* bytes = png)
		{
			// SDL reads the picture from memory and closes the stream itself (the true below).
			SDL_Surface* icon = SDL_LoadPNG_IO(SDL_IOFromConstMem((nint)bytes, (nuint)png.Length), true);
			// A picture SDL cannot read leaves the window with the system's default icon.
			if (icon == null)
				return;
			// SDL keeps its own copy, so the surface is freed at once.
			SDL_SetWindowIcon(window, icon);
			SDL_DestroySurface(icon);
		}
	}
}
