using System;
using System.Linq;
using QUAVIRA.Host.Common;

namespace QUAVIRA.Host.Sdl;

/// <summary>The program's start: SDL is found, the console joined, and the command line picks the mode.</summary>
internal static class Program
{
	private static int Main(string[] arguments)
	{
		SdlLibrary.Use();
		ConsoleWindow.Connect(arguments.Contains("--own-window"));

		// The argument after --name, or null.
		string? option(string name) =>
			arguments.SkipWhile(a => a != name).Skip(1).FirstOrDefault();

		if (arguments.Contains("--prototype"))
		{
			PrototypeLoop.Run(option, 640, 480);
			return 0;
		}

		if (option("--scene") is not null)
		{
			ScenePictures.Run(option, arguments);
			return 0;
		}

		return MenuHost.Start(() => new SdlBackend(), option, arguments);
	}
}
