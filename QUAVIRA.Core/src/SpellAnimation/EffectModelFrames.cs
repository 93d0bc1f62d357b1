namespace QUAVIRA.Core.SpellAnimation;

/// <summary>A model effect's frame spans and picks.</summary>
/// <param name="First">The first frame.</param>
/// <param name="Last">The last frame, <c>-1</c> for the model's own.</param>
/// <param name="SecondFirst">The second collecting pass's first frame
/// (BSSpell).</param>
/// <param name="SecondLast">The second pass's last frame.</param>
public readonly record struct EffectModelFrames(int First, int Last, int SecondFirst, int SecondLast)
{
    /// <summary>The per-effect texture frame picks; empty by default.</summary>
    public IReadOnlyList<int> TextureFrames { get; init; } = Array.Empty<int>();
}
