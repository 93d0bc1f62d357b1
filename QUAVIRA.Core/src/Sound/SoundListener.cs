/*
 * The hearing point: where the listener is and which way it faces.
 */
using QUAVIRA.Core.Collision;

namespace QUAVIRA.Core.Sound;

public readonly record struct SoundListener(Vec3 Position, Vec3 Front);
