namespace QUAVIRA.Core.SpellAnimation;

/// <summary>
/// One input image of an effect set — its dimensions and whether its
/// bytes are compressed.
/// </summary>
public readonly record struct EffectSetPicture(int Width, int Height, bool Compressed);
