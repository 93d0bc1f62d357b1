namespace QUAVIRA.Core.Creatures;

/// <summary>
/// The face and hair of a body as the artwork database stores them.
/// </summary>
/// <param name="HairFlags">Bit 0 shows the hair piece, bit 1 shows the hood over it.</param>
/// <param name="KindFlags">Bit 4 (0x10) shuts the eyes.</param>
/// <param name="Clan">The body's clan, which decides the hair pieces.</param>
/// <param name="HairOverlay">A separate overlay piece the body wears; 0 for none.</param>
public readonly record struct CreatureLook(byte HairFlags, byte KindFlags, short Clan, short HairOverlay);
