namespace QUAVIRA.Content.Lighting;

/// <summary>
/// A light colour: red, green, blue, and a padding byte.
/// </summary>
public readonly record struct LightColor(byte Red, byte Green, byte Blue, byte UnusedPadding);

/// <summary>
/// The level's light colours (<c>.lc</c>): a bare array of 4-byte RGBx records.
/// </summary>
public sealed record LightColorList(IReadOnlyList<LightColor> Colors)
{
    private const int RecordSize = 4;

    public static LightColorList Parse(ReadOnlyMemory<byte> file)
    {
        // A trailing partial record is rejected before reading rather than dropped. An empty file
        // gives an empty list.
        if (file.Length % RecordSize != 0)
            throw new ContentFormatException($"Light colours: {file.Length} bytes is not a multiple of {RecordSize}");
        var reader = new ByteReader(file, "Light colours");
        var colors = new LightColor[file.Length / RecordSize];
        for (var i = 0; i < colors.Length; i++)
            colors[i] = new LightColor(reader.ReadByte(), reader.ReadByte(), reader.ReadByte(), reader.ReadByte());
        return new LightColorList(colors);
    }
}

/// <summary>
/// One face's lightmap placement (<c>.lfc</c>): a 24-byte record of six ints
/// (min_s, min_t, width, height, texel_count, texel_offset).
/// </summary>
public readonly record struct FaceLightmap(int MinS, int MinT, int Width, int Height, int TexelCount, int TexelOffset);

/// <summary>
/// The level's per-face lightmap placements, in face order.
/// </summary>
public sealed record LightmapFaceTable(IReadOnlyList<FaceLightmap> Faces)
{
    private const int RecordSize = 24;

    public static LightmapFaceTable Parse(ReadOnlyMemory<byte> file)
    {
        // This is the same whole-record rule as the colour list: 48 bytes give two faces, and 50
        // bytes are rejected.
        if (file.Length % RecordSize != 0)
            throw new ContentFormatException($"Lightmap face table: {file.Length} bytes is not a multiple of {RecordSize}");
        var reader = new ByteReader(file, "Lightmap face table");
        var faces = new FaceLightmap[file.Length / RecordSize];
        for (var i = 0; i < faces.Length; i++)
            faces[i] = new FaceLightmap(reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32());
        return new LightmapFaceTable(faces);
    }
}
