using QUAVIRA.Core.Collision;

namespace QUAVIRA.Core.SpellAnimation;

/// <summary>
/// What a draw pass looks from: the camera's place and turn, the creature it
/// follows, and whether it is a camera of its own.
/// </summary>
public readonly record struct EffectView(Vec3 Position, Mat3 Orientation, int CameraMan, bool OwnCamera);
