using QUAVIRA.Core;

namespace QUAVIRA.Runner.Walk;

/// <summary>
/// One model piece of a creature effect within a slot: the model's file, the piece's
/// own offset and own turn, the frame the piece's animation plays at, the game's
/// translucency level the piece draws with (zero draws it solid), and the texture
/// sets' cycle phases packed into <see cref="TexturePhases"/>.
/// </summary>
public readonly record struct EffectPiece(
    int Slot,
    int Part,
    string Model,
    Vec3 At,
    Mat3 Turn,
    int Frame,
    int Translucency = 0,
    ulong TexturePhases = 0UL);
