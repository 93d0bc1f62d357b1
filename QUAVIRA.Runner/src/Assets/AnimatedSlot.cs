using QUAVIRA.Content.Textures;

namespace QUAVIRA.Runner.Assets;

/// <summary>An animated texture set that has been assigned a particular texture index on a model.</summary>
public readonly record struct AnimatedSlot(int Slot, AnimatedTextureSet Set);
