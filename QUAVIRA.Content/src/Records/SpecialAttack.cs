using System.Buffers.Binary;

namespace QUAVIRA.Content.Records;

/// <summary>One of a monster record's three special attacks.</summary>
public readonly record struct SpecialAttack(
    byte Type, byte ChancePercent, short DurationRandom, int DurationBase);
