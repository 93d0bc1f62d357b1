using System.Collections.Generic;

namespace QUAVIRA.Core.Screens;

/// <summary>
/// The classic map screen's key vocabulary: arrow turns/steps (the Windows build's <c>GetKeyState</c>
/// poll rows) and the typed keys from the message loop's translation (<c>TranslateMessage</c> →
/// <c>WM_CHAR</c>). Each key names one Main <c>HandleKeyDown</c> case (scrpt Main.lua).
/// </summary>
public readonly record struct MapKeys(
	bool Up,
	bool Down,
	bool Left,
	bool Right,
	IReadOnlyList<byte> Typed);
