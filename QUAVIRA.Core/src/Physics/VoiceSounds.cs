namespace QUAVIRA.Core.Physics;

/// <summary>
/// Defines the voice sound variations for a creature type.
/// </summary>
public sealed record VoiceSounds(int Count, IReadOnlyList<short> Numbers);
