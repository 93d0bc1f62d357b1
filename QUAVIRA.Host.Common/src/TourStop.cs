namespace QUAVIRA.Host.Common;

using System.Collections.Generic;
using QUAVIRA.HostApi;
using QUAVIRA.Runner.Walk;

/// <summary>
/// One stop on a tour: a captured frame together with its world overlay, its readout panels and the
/// values those panels show. The scene, the game and the function that turns to the next stop are
/// carried along as init-only properties.
/// </summary>
/// <param name="Name">The name the stop is filed under.</param>
/// <param name="Frame">The captured frame's pixels.</param>
/// <param name="World">The world-axis overlay, or <c>null</c> when there is none.</param>
/// <param name="Members">The readout panels shown with this stop.</param>
/// <param name="Values">The expression values these panels show.</param>
/// <param name="Pointer">The pointer position in game pixels, or <c>null</c> when there is none.</param>
internal sealed record TourStop(
	string Name,
	ScreenFrame Frame,
	WalkOverlay World,
	IReadOnlyList<MemberPanel> Members,
	PanelValues Values,
	(short X, short Y)? Pointer)
{
	/// <summary>The scene this stop was captured from.</summary>
	public SceneFrame Scene { get; init; }

	/// <summary>The tour's game, the object <see cref="Turn"/> works from.</summary>
	public object Game { get; init; }

	/// <summary>A function advancing the game, returning the tour's next stop.</summary>
	public System.Func<uint, TourStop> Turn { get; init; }
}
