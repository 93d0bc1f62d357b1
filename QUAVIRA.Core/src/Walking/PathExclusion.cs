using System;

namespace QUAVIRA.Core.Walking;

/// <summary>
/// Which navigation points the pathfinder's destination test passes over.
/// </summary>
[Flags]
public enum PathExclusion
{
	/// <summary>Every point counts.</summary>
	None = 0,

	/// <summary>Normal points are passed over.</summary>
	NormalPoints = 1 << 0,

	/// <summary>Alternative-kind points are passed over.</summary>
	AltKindPoints = 1 << 1,

	/// <summary>The walker is airborne.</summary>
	Airborne = 1 << 2,

	/// <summary>The walker flies freely.</summary>
	FreeFlier = 1 << 3,
}
