using System;

namespace QUAVIRA.Core.Walking;

/// <summary>
/// The navigation data at one position in one area.
/// </summary>
[Flags]
public enum NavFlags : byte
{
	/// <summary>A normal open point.</summary>
	None = 0,

	/// <summary>A blocked point.</summary>
	Blocked = 0x01,

	/// <summary>A water point.</summary>
	Water = 0x02,

	/// <summary>An alternative path kind.</summary>
	AltKind = 0x04,

	/// <summary>No visibility point</summary>
	NoSight = 0x08,

	/// <summary>No wandering point</summary>
	NoWander = 0x10,

	/// <summary>No route point</summary>
	NoRoute = 0x20,

	/// <summary>A point in the open.</summary>
	InOpen = 0x40,

	/// <summary>A closed point.</summary>
	Closed = 0x80,
}
