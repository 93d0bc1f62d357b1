using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace QUAVIRA.Host.Sdl;

/// <summary>Where the SDL library is looked for on Linux: beside the program first, then on the loader's path.</summary>
internal static class SdlLibrary
{
	/// <summary>Every name the imports ask for is SDL3-CS's own SDL3 — the inner calls of its wrapper classes included.</summary>
	private const string ImportName = "SDL3";

	/// <summary>Where a Linux copy of SDL 3 is looked for, in order: a copy beside the program first, then
	/// whatever a system package put on the loader's path, under either of its names.</summary>
	internal static IEnumerable<string> LinuxCandidates(string programFolder) =>
		new[]
		{
			Path.Combine(programFolder, "libSDL3.so.0"),
			"libSDL3.so.0",
			"libSDL3.so",
		};

	/// <summary>Once, before any SDL call: on Linux the SDL3-CS imports are resolved through
	/// <see cref="LinuxCandidates"/>, the program's own folder first. A failure to load is reported once,
	/// before SDL reports its own.</summary>
	public static void Use()
	{
		// Windows and macOS keep the runtime's default lookup.
		if (OperatingSystem.IsWindows() || OperatingSystem.IsMacOS())
			return;

		// Only imports from the SDL3-CS assembly come through this resolver.
		NativeLibrary.SetDllImportResolver(typeof(SDL.SDL3).Assembly, Resolve);
	}

	private static nint Resolve(string name, Assembly assembly, DllImportSearchPath? searchPath)
	{
		// Returning 0 hands any other name back to the default lookup.
		if (name != ImportName)
			return 0;

		foreach (var path in LinuxCandidates(AppContext.BaseDirectory))
			if (NativeLibrary.TryLoad(path, out var handle))
				return handle;

		Console.Error.WriteLine("SDL3 could not be loaded: neither libSDL3.so.0 beside the program nor the system's. " +
			"Keep the release's libSDL3.so.0 beside WizardsAndWarriorsEnhanced, or install SDL 3 " +
			"(Debian/Ubuntu 25.04 and later: sudo apt install libsdl3-0; Arch: sudo pacman -S sdl3; Fedora: sudo dnf install SDL3).");

		// Returning 0 lets the runtime's default search run, which then raises its own load error
		// after the message above.
		return 0;
	}
}
