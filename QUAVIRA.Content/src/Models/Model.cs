namespace QUAVIRA.Content.Models;

/// <summary>
/// A whole model: its palette, its frames and animations, and the parts that
/// make it up.
/// </summary>
public sealed record Model(
    int Version,
    ModelPalette Palette,
    int FrameCount,
    IReadOnlyList<bool> StoredFrames,
    IReadOnlyList<AnimationRange> Animations,
    IReadOnlyList<Attachment> Attachments,
    IReadOnlyList<ModelPart> Parts)
{
    /// <summary>
    /// The highest vertex Y over every part at <paramref name="frame"/>, or 0
    /// when none is above zero.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException">
    /// If a part has no such frame.
    /// </exception>
    /// <exception cref="InvalidOperationException">
    /// If the frame is not stored.
    /// </exception>
    public float Height(int frame)
    {
        var highest = int.MinValue;
        foreach (var part in Parts)
        {
            // Checked per part, so any one part short of the frame fails the call.
            ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(frame, part.Frames.Count);
            ArgumentOutOfRangeException.ThrowIfNegative(frame);

            // A null vertex list marks a frame that is not stored.
            var vertices = part.Frames[frame].Vertices
                ?? throw new InvalidOperationException($"frame {frame} is not stored in the model");
            foreach (var vertex in vertices)
            {
                highest = Math.Max(highest, vertex.Y);
            }
        }

        // With no parts, or no vertex above zero, this gives 0 rather than int.MinValue.
        return highest <= 0 ? 0f : highest;
    }
}

/// <summary>
/// The frames of one animation, and the frame its action happens at.
/// </summary>
public readonly record struct AnimationRange(ushort First, ushort Last, ushort ActionFrame);

/// <summary>
/// One model part's overlay: the pieces of one of the part's <see
/// cref="ModelPart.TextureExtras"/> records, and, when the part colours in
/// RGB, the palette behind the last piece.
/// </summary>
public sealed record ModelOverlay(
    IReadOnlyList<OverlayPiece> Pieces,
    IReadOnlyList<byte> Palette)
{
    /// <summary>
    /// Three bytes per colour, so 3 x 256 = 768.
    /// </summary>
    private const int PaletteBytes = 3 * ModelPalette.ColorCount;

    /// <summary>
    /// The overlay in <paramref name="part"/>'s own record <paramref
    /// name="number"/>, or none when the part has no such record.
    /// </summary>
    /// <exception cref="WwContentException">
    /// If the record runs past its end.
    /// </exception>
    public static ModelOverlay? Of(ModelPart part, ModelPaletteKind kind, int number)
    {
        // An out-of-range number gives null rather than an exception.
        if (number < 0 || number >= part.TextureExtras.Count)
        {
            return null;
        }

        var reader = new ByteReader(part.TextureExtras[number].ToArray(), "MDL overlay");
        // The first byte counts the pieces; a count of zero gives an empty overlay.
        var pieces = new OverlayPiece[reader.ReadByte()];
        for (var i = 0; i < pieces.Length; i++)
        {
            // Each piece opens with a 13-byte header: byte, two ushorts and two ints.
            var texture = reader.ReadByte();
            var x = reader.ReadUInt16();
            var y = reader.ReadUInt16();
            var width = reader.ReadInt32();
            var height = reader.ReadInt32();

            // Widened to long so a size such as 65536 x 65536 cannot overflow int and slip past
            // the check. Negative sizes are rejected here too.
            if (width < 0 || height < 0 || (long)width * height > reader.Remaining)
            {
                throw reader.Fail($"overlay {number} piece {i} of {width} x {height} runs past the record");
            }

            // Cannot overflow: the check above keeps width * height within Remaining, which is an
            // int.
            pieces[i] = new OverlayPiece(texture, x, y, width, height, reader.ReadBytes(width * height));
        }

        // Only RGB parts carry a palette. Bytes after the pieces, or after the palette, are
        // ignored.
        if (kind != ModelPaletteKind.Rgb24)
        {
            return new ModelOverlay(pieces, Array.Empty<byte>());
        }

        if (reader.Remaining < PaletteBytes)
        {
            throw reader.Fail($"overlay {number} has no palette after its pieces");
        }

        return new ModelOverlay(pieces, reader.ReadBytes(PaletteBytes));
    }
}

/// <summary>
/// One overlay piece: the texture it draws from, its place and size, and its
/// pixels, <c>Width * Height</c> of them.
/// </summary>
public sealed record OverlayPiece(
    int Texture,
    int X,
    int Y,
    int Width,
    int Height,
    IReadOnlyList<byte> Pixels);

/// <summary>
/// A model's palette: its shades and colours, and the name of the shared
/// palette it comes from.
/// </summary>
public sealed record ModelPalette(
    ModelPaletteKind Kind,
    IReadOnlyList<ushort> Shades,
    IReadOnlyList<byte> Colors,
    string SharedName)
{
    /// <summary>
    /// The rows of shades.
    /// </summary>
    public const int ShadeRows = 32;

    /// <summary>
    /// The colours in one palette.
    /// </summary>
    public const int ColorCount = 256;
}
