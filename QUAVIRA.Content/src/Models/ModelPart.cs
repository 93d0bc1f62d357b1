namespace QUAVIRA.Content.Models;

/// <summary>
/// One part of a multi-mesh <c>.wwm</c> model. A part may itself carry
/// several detail levels (different mesh complexities).
///
/// The <see cref="TextureExtras"/> bytes are the raw records that precede
/// each <see cref="ModelTexture"/>; they are kept so a save can reproduce
/// the original file byte-for-byte.
/// </summary>
/// <param name="Flags">Structural flags of the part.</param>
/// <param name="Levels">One entry per detail level in this part.</param>
/// <param name="GroupCount">Number of vertex groups used by the part's
/// animation paths.</param>
/// <param name="PathLengths">One value per vertex group: how many
/// <see cref="PartFrame"/> positions the group's animation path holds.</param>
/// <param name="Frames">One animation keyframe per position on the part's
/// paths.</param>
/// <param name="Textures">One texture per detail level.</param>
/// <param name="TextureExtras">Raw records that precede each texture in the
/// file. Copied through on save for byte-for-byte round-trip; opaque to
/// callers.</param>
public sealed record ModelPart(
    uint Flags,
    IReadOnlyList<DetailLevel> Levels,
    int GroupCount,
    IReadOnlyList<int> PathLengths,
    IReadOnlyList<PartFrame> Frames,
    IReadOnlyList<ModelTexture> Textures,
    IReadOnlyList<IReadOnlyList<byte>> TextureExtras)
{
    /// <summary>Sum of all <see cref="PathLengths"/>.</summary>
    public int VertexCount => PathLengths.Sum();
}
