using QUAVIRA.Core.Physics;

namespace QUAVIRA.Core.Composition;

/// <summary>One saved creature's script-driven turn-rate sample.</summary>
/// <remarks>
/// nlturn.cpp:nlTurnRateRestore reads the build set-up count, then per saved
/// unit <c>nolTurnUnit</c>'s flags, the selected turning model, and the
/// block-filling turn-rate state: three count integers, the nine rotation
/// table entries, the three remote-target floats and their timestamps. Slots
/// carry no native word, so the restored slot takes the save-order index.
/// </remarks>
/// <param name="Model">The selected turning model.</param>
/// <param name="Flags">The unit flags word (nolTurnUnit.flags).</param>
/// <param name="Saved">The block-filling turn-rate state.</param>
public sealed record StartingTurning(TurningModel Model, uint Flags, SavedTurning Saved);
