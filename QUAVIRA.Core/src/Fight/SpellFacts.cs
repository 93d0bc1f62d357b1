namespace QUAVIRA.Core.Fight;

/// <summary>
/// One spell's game facts, as the spell table keeps them.
/// </summary>
public readonly record struct SpellFacts(
    short Id,
    byte Level,
    byte Flags)
{
    /// <summary>
    /// These are bits within Flags, so they are tested with a bitwise AND.
    /// </summary>
    public const byte NeedsLine = 0x01;
    public const byte FizzlesUnderWater = 0x02;
    public const byte TurnsOnCasterUnderWater = 0x04;

    public byte CastAnimation { get; init; }
    public sbyte School { get; init; }
    public short CastTimeMs { get; init; }
    public short ManaCost { get; init; }
    public byte Targeting { get; init; }
    public byte NeedsTarget { get; init; }
}
