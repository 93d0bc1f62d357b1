using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using SDL;
using static SDL.SDL3;

namespace QUAVIRA.Host.Sdl;

/// <summary>SDL's own folder chooser: the system's dialog, over the given window.</summary>
internal static unsafe class FolderDialog
{
	/// <summary>The folder chosen, or null when the dialog was dismissed. A system that has no dialog to show
	/// throws <see cref="NotSupportedException"/> with SDL's reason, so the caller can fall back to typing.</summary>
	public static string? Pick(SDL_Window* window, string title, string start)
	{
		var answer = new Answer();
		var handle = GCHandle.Alloc(answer);
		var properties = SDL_CreateProperties();
		try
		{
			SDL_SetPointerProperty(properties, SDL_PROP_FILE_DIALOG_WINDOW_POINTER, (nint)window);
			SDL_SetStringProperty(properties, SDL_PROP_FILE_DIALOG_TITLE_STRING, title);
			// An empty start leaves the dialog where the system opens it.
			if (start.Length > 0)
				SDL_SetStringProperty(properties, SDL_PROP_FILE_DIALOG_LOCATION_STRING, start);
			SDL_ShowFileDialogWithProperties(SDL_FileDialogType.SDL_FILEDIALOG_OPENFOLDER, &Chosen, GCHandle.ToIntPtr(handle), properties);
			// The dialog answers through the callback, on some systems only while events are pumped,
			// so this waits for it the way the launcher waits: pumping, without taking the events.
			while (!answer.Done)
			{
				SDL_PumpEvents();
				SDL_Delay(10);
			}
		}
		finally
		{
			SDL_DestroyProperties(properties);
			handle.Free();
		}

		return answer.Failure is { } failure ? throw new NotSupportedException(failure) : answer.Folder;
	}

	/// <summary>What the callback found, handed back to the waiting call.</summary>
	private sealed class Answer
	{
		public volatile bool Done;
		public string? Folder;
		public string? Failure;
	}

	/// <summary>SDL's callback: a null list is an error, an empty one a dismissed dialog, and otherwise the
	/// first entry is the folder.</summary>
	[UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
	private static void Chosen(nint user, byte** list, int filter)
	{
		var answer = (Answer)GCHandle.FromIntPtr(user).Target!;
		if (list == null)
			answer.Failure = "No folder dialog here (" + SDL_GetError() + ").";
		else
			answer.Folder = NativeText.Utf8(list[0]);
		answer.Done = true;
	}
}
