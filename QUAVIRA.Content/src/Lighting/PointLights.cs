/*
 * Parses a headerless point-light file into a list at 16 bytes per light: three floats give the
 * position, then one float gives the intensity.
 */
using System.Numerics;

namespace QUAVIRA.Content.Lighting;

/// <summary>One point light: a position and an intensity.</summary>
public readonly record struct PointLight(Vector3 Position, float Intensity);

/// <summary>PLghts.blb: 16 bytes a light, with nothing ahead of them.</summary>
public sealed record PointLightList(IReadOnlyList<PointLight> Lights)
{
    private const int RecordSize = 16;

    public static PointLightList Parse(ReadOnlyMemory<byte> file)
    {
        // The length must split evenly into records, so 48 bytes give three lights and 50 bytes
        // are rejected before anything is read.
        if (file.Length % RecordSize != 0)
            throw new ContentFormatException($"Point lights: {file.Length} bytes is not a multiple of {RecordSize}");
        var r = new ByteReader(file, "Point lights");
        var lights = new PointLight[file.Length / RecordSize];
        for (var i = 0; i < lights.Length; i++)
        {
            var position = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            lights[i] = new PointLight(position, r.ReadSingle());
        }
        return new PointLightList(lights);
    }
}
