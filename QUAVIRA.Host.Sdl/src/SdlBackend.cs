using System;
using System.Collections.Generic;
using SDL;
using QUAVIRA.Host.Common;
using QUAVIRA.Host.Sdl.Audio;
using QUAVIRA.Host.Sdl.Gpu;
using QUAVIRA.HostApi;
using QUAVIRA.Launcher;
using QUAVIRA.Runner.Assets;
using QUAVIRA.Runner.Menus;
using QUAVIRA.Runner.Walk;

namespace QUAVIRA.Host.Sdl;

/// <summary>The SDL host behind the shared run arguments: a window with a GPU picture or the software
/// renderer, SDL audio, an SDL launcher window, and the hands-on diagnostics — the profile run, the
/// toolbox captures, and the GPU checks that open their own GPU device.</summary>
internal sealed class SdlBackend : IHostBackend, IDisposable
{
	/// <summary>
	/// The window's GPU device, set by StartGpu. While it is null, WindowDrawing falls back to the
	/// software renderer. Dispose releases it.
	/// </summary>
	private GpuDevice _gpu;

	public IHostWindow OpenWindow(string title, DisplaySettings display, bool forGpu)
	{
		// The picture driver a running game asks for must go in before the window is created, or SDL picks
		// its own, so it is set here, once, where window and GPU device are created.
		if (display.GpuDriver.Length > 0)
			SDL3.SDL_SetHint(SDL3.SDL_HINT_GPU_DRIVER, display.GpuDriver);

		return new SdlWindow(title, display.Width, display.Height, forGpu, display.Fullscreen);
	}

	public unsafe string StartGpu(IHostWindow window, DisplaySettings display)
	{
		// The cast requires a window that OpenWindow returned. Null means success; otherwise the
		// error text goes back to the caller.
		_gpu = GpuDevice.TryCreate(((SdlWindow)window).Handle, display.Msaa, display.Vsync, out var error);
		return _gpu is null ? error : null;
	}

	public IWalkDrawing WindowDrawing(IHostWindow window, SceneAssets assets, IReadOnlyList<string> modelNames,
		IReadOnlyList<string> bspNames, (int Width, int Height) picture, float gamma, int? clock) =>
		_gpu is not null
			? new GpuDrawing(_gpu, assets, modelNames, bspNames, picture.Width, picture.Height, gamma, clock, false)
			: new SoftwareDrawing(window,
				new SceneRenderer(assets, modelNames, bspNames), new Framebuffer(picture.Width, picture.Height));

	/// <summary>A toolbox picture — a fixed size, for a capture set that is the same on every run. The GPU renderer
	/// while the setting asks for it; when there is no GPU device, the renderer built here draws on the CPU.</summary>
	public unsafe IWalkDrawing PictureDrawing(DisplaySettings display, Func<string, string> option, WalkGame game,
		SceneAssets assets, int width, int height)
	{
		// Any setting other than "cpu" tries the GPU first and falls back to the CPU when no
		// device can be made.
		if (display.Renderer != "cpu")
		{
			// No GPU device without a video subsystem.
			StartVideo();
			// This device has no window handle; it draws the fixed-size toolbox pictures. Its
			// owner is the returned drawing, not _gpu.
			var gpu = GpuDevice.TryCreate(null, display.Msaa, display.Vsync, out var error);
			// A --clock value that is missing or not a whole number passes null.
			if (gpu is not null)
				return new GpuDrawing(gpu, assets, game.ModelNames, game.BspNames, width, height,
					display.Gamma, option("--clock") is { } text && int.TryParse(text, out var clock) ? clock : null, true);

			System.Console.WriteLine("no GPU renderer: " + error + "; the software renderer draws");
		}

		return new SoftwareDrawing((IHostWindow)null, new SceneRenderer(assets, game.ModelNames, game.BspNames),
			new Framebuffer(width, height));
	}

	public IGameSound OpenSound(IGameFiles files, SoundSettings settings, bool mute) =>
		SoundPlayer.Open(files, settings, mute);

	public ILauncherSurface OpenLauncher(string title) => new SdlLauncherSurface(title);

	public bool ShiftHeld() => StartKeys.ShiftHeld();

	public void Pause(uint milliseconds) => SDL3.SDL_Delay(milliseconds);

	public unsafe void ShowMessage(IHostWindow window, string title, string text) =>
		SDL3.SDL_ShowSimpleMessageBox(SDL_MessageBoxFlags.SDL_MESSAGEBOX_INFORMATION, title,
			BoxText.Wrapped(text, 64), ((SdlWindow)window).Handle);

	/// <summary>SDL's message box with Yes (Enter) and No (Escape); closing the box counts as No.</summary>
	public unsafe bool Ask(IHostWindow window, string title, string question)
	{
		fixed (byte* yes = "Yes\0"u8, no = "No\0"u8, titleText = NulTerminated(title), text = NulTerminated(BoxText.Wrapped(question, 64)))
		{
			var buttons = stackalloc SDL_MessageBoxButtonData[]
			{
				new() { flags = SDL_MessageBoxButtonFlags.SDL_MESSAGEBOX_BUTTON_RETURNKEY_DEFAULT, buttonID = 1, text = yes },
				new() { flags = SDL_MessageBoxButtonFlags.SDL_MESSAGEBOX_BUTTON_ESCAPEKEY_DEFAULT, buttonID = 0, text = no },
			};
			var box = new SDL_MessageBoxData
			{
				flags = SDL_MessageBoxFlags.SDL_MESSAGEBOX_INFORMATION, window = ((SdlWindow)window).Handle,
				title = titleText, message = text, numbuttons = 2, buttons = buttons,
			};
			int chosen;
			// A box that cannot be shown answers No, as a closed one does.
			return SDL3.SDL_ShowMessageBox(&box, &chosen) && chosen == 1;
		}
	}

	/// <summary>Runs the profiled tour.</summary>
	public void ProfileTour(GameSettings settings, MenuLayout layout, string skin, string save, string[] tour,
		int framesEach, string csv, string[] only) =>
		TourProfile.Run(settings, layout, skin, save, tour, framesEach, csv, only);

	/// <summary>Captures a toolbox tour's pictures into <paramref name="folder"/>.</summary>
	public void TourPictures(GameSettings settings, MenuLayout layout, string folder, string skin, string save,
		string[] tour, bool gpu) =>
		QUAVIRA.Host.Sdl.TourPictures.Draw(settings, layout, folder, skin, save, tour, gpu);

	public unsafe void ComparePicks(WalkGame game, SceneAssets assets,
		Func<uint, FrameInput> script, uint frames)
	{
		StartVideo();

		// A comparison needs the GPU, so a missing device throws here. CheckTacticalPicks instead
		// prints the error and returns.
		var gpu = GpuDevice.TryCreate(null, 1, true,
			out var error) ?? throw new InvalidOperationException("no GPU device: " + error);
		try
		{
			PickComparison.Run(game, assets, gpu, script, frames);
		}
		finally
		{
			gpu?.Dispose();
		}
	}

	public unsafe void CheckTacticalPicks(WalkGame game, SceneAssets assets, CameraMode mode)
	{
		StartVideo();

		var gpu = GpuDevice.TryCreate(null, 1, true, out var error);
		try
		{
			if (gpu is null)
			{
				System.Console.WriteLine("no GPU device: " + error);
				return;
			}

			// The party's view is checked as the free camera starting from it; every other mode is
			// checked as given.
			TacticalPicks.Run(game, assets, gpu, mode == CameraMode.Party ? CameraMode.Free : mode);
		}
		finally
		{
			gpu?.Dispose();
		}
	}

	private static void StartVideo()
	{
		// A failed init is only printed; the device creation that follows reports its own error.
		if (!SDL3.SDL_Init(SDL_InitFlags.SDL_INIT_VIDEO))
			System.Console.WriteLine("SDL_Init: " + SDL3.SDL_GetError());
	}

	public void Dispose()
	{
		// Only the window's device is released here. Devices made by the diagnostics are released
		// where they are made, or by their drawing.
		_gpu?.Dispose();
		_gpu = null;
	}

	/// <summary>The text as UTF-8 bytes with a closing zero, for native calls.</summary>
	internal static byte[] NulTerminated(string text) => System.Text.Encoding.UTF8.GetBytes(text + "\0");
}
