/*
 * Parses one model from a byte buffer with a single ByteReader, moving by absolute offsets as well
 * as in sequence. Parse checks the magic and version word, then reads the palette, the optional
 * per-frame stored table, 256 animation ranges and the attachments in order. It then seeks to the
 * part offset table and parses each part, bounded by the next part's offset or the buffer's end.
 * Each part reads its detail levels, vertex paths, frames and textures, then jumps to its
 * texture-extras table. Count, offset and size checks raise errors through the reader's Fail.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using QUAVIRA.Core;

namespace QUAVIRA.Content.Models;

/// <summary>
/// Reads game models, versions 9 and 10. A version word may carry the frame-table flag; the
/// rest of it is the format version.
/// </summary>
public static class ModelReader
{
    /// <summary>At offset zero.</summary>
    private const uint Magic = 0x4d44_4c20;
    /// <summary>Set in the version word when a byte per frame follows the frame count.</summary>
    private const uint FrameTableFlag = 0x0100_0000;
    /// <summary>
    /// Bounds both the model's frame table and each part's own frame count.
    /// </summary>
    private const int MaxFrames = 4096;
    private const int AnimationSlots = 256;
    /// <summary>
    /// A shaded palette therefore takes 8192 two-byte entries, 16384 bytes in all.
    /// </summary>
    private const int ShadedColors = 8192;
    private const int SharedNameSize = 64;
    /// <summary>
    /// The low five bits of a polygon's group byte are its mesh group; the remaining high bits
    /// become its PolygonStyle.
    /// </summary>
    private const int MeshGroupMask = 0x1f;

    /// <summary>Bytes one frame of a vertex path takes: three shorts for the first vertex,
    /// three signed bytes for each following one.</summary>
    private static int PathBytes(int length) => 6 + 3 * (length - 1);

    /// <summary>Parses one model.</summary>
    public static Model Parse(ReadOnlyMemory<byte> file)
    {
        var r = new ByteReader(file, "MDL");
        if (r.ReadUInt32() != Magic)
        {
            throw r.Fail("bad id tag");
        }
        var version = r.ReadUInt32();
        bool hasFrameTable = (version & FrameTableFlag) != 0;
        // Only the flag bit is cleared, so any other high bits stay in baseVersion and fail the
        // range check; for example 0x0100000A gives a frame table and version 10.
        int baseVersion = (int)version & ~(int)FrameTableFlag;
        if (baseVersion is < 9 or > 10)
        {
            throw r.Fail($"version {baseVersion} is not 9 or 10");
        }
        // An absolute offset to the part offset table, used only once the attachments have been
        // read.
        int frameDataStart = r.ReadInt32();
        ModelPalette palette = ReadPalette(r);

        // This count is bounded only when a table follows, because the table then holds one byte
        // per frame.
        ushort frameCount = r.ReadUInt16();
        bool[]? storedFrames = null;
        if (hasFrameTable)
        {
            if (frameCount > MaxFrames)
            {
                throw r.Fail($"frame table of {frameCount} entries exceeds {MaxFrames}");
            }
            // A nonzero byte marks its frame as stored.
            storedFrames = r.Take(frameCount).ToArray().Select(b => b != 0).ToArray();
        }

        // Always 256 slots of three ushorts each, 1536 bytes, whatever the frame count.
        var animations = new AnimationRange[AnimationSlots];
        for (int i = 0; i < animations.Length; i++)
        {
            animations[i] = new AnimationRange(r.ReadUInt16(), r.ReadUInt16(), r.ReadUInt16());
        }

        var attachments = new Attachment[r.ReadByte()];
        for (int i = 0; i < attachments.Length; i++)
        {
            attachments[i] = ReadAttachment(r);
        }

        var partCount = r.ReadByte();
        var partOffsets = new int[partCount];
        // partCount is read in sequence before this jump; only the offsets themselves sit at
        // frameDataStart.
        r.Seek(frameDataStart);
        for (int i = 0; i < partCount; i++)
        {
            partOffsets[i] = r.ReadInt32();
        }
        var parts = new ModelPart[partCount];
        for (int i = 0; i < partCount; i++)
        {
            // The bound is used only to size the last texture-extras record of this part.
            int end = i + 1 < partCount ? partOffsets[i + 1] : r.Length;
            r.Seek(partOffsets[i]);
            parts[i] = ReadPart(r, baseVersion, storedFrames, end);
        }
        return new Model(baseVersion, palette, frameCount, storedFrames, animations, attachments, parts);
    }

    private static ModelPalette ReadPalette(ByteReader r)
    {
        var kind = (ModelPaletteKind)r.ReadByte();
        switch (kind)
        {
            case ModelPaletteKind.Shaded16:
            case ModelPaletteKind.Shaded16Alternate:
            {
                var colors = new ushort[ShadedColors];
                for (int i = 0; i < colors.Length; i++)
                {
                    colors[i] = r.ReadUInt16();
                }
                return new ModelPalette(kind, colors, Array.Empty<byte>(), "");
            }
            case ModelPaletteKind.Rgb24:
                // 256 RGB triples.
                return new ModelPalette(kind, Array.Empty<ushort>(), r.ReadBytes(256 * 3), "");
            case ModelPaletteKind.Shared:
                return new ModelPalette(kind, Array.Empty<ushort>(),
                    Array.Empty<byte>(), r.ReadFixedString(SharedNameSize));
            default:
                throw r.Fail($"invalid palette type {(int)kind}");
        }
    }

    /// <summary>
    /// One attachment: a frame count, a position per frame, then a 3x3 matrix per frame.
    /// </summary>
    private static Attachment ReadAttachment(ByteReader r)
    {
        // All positions come first, then all matrices, so two frames take 2 + 24 + 72 bytes.
        ushort frames = r.ReadUInt16();
        var coordinates = new Vec3[frames];
        for (int f = 0; f < frames; f++) coordinates[f] = ReadVec3(r);
        var frameData = new AttachmentFrame[frames];
        for (int f = 0; f < frames; f++)
        {
            var rotation = new Matrix3(
                r.ReadSingle(), r.ReadSingle(), r.ReadSingle(),
                r.ReadSingle(), r.ReadSingle(), r.ReadSingle(),
                r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            frameData[f] = new AttachmentFrame(coordinates[f], rotation);
        }
        return new Attachment(frameData);
    }

    private static ModelPart ReadPart(
        ByteReader r, int version, bool[]? storedFrames, int end)
    {
        // The first eight bytes of the part header are not used.
        r.Skip(8);
        int texturesOffset = r.ReadInt32(); uint flags = r.ReadUInt32();
        int totalVertexCount = r.ReadInt32();
        // Version 9 parts have one detail level, version 10 parts have four.
        var levels = new DetailLevel[version == 9 ? 1 : 4];
        for (int i = 0; i < levels.Length; i++)
        {
            levels[i] = ReadLevel(r, totalVertexCount);
        }

        // The blend-control byte is skipped; the part's group count is the number of its vertex paths.
        r.Skip(1);
        ushort frameCount = r.ReadUInt16();
        if (frameCount > MaxFrames)
        {
            throw r.Fail($"part has {frameCount} frames, more than {MaxFrames}");
        }

        // ReadCount checks the count against the bytes left before the array is allocated.
        var vertexPathLengths = new int[ReadCount(r, 2)];
        int pathBytes = 0;
        for (int i = 0; i < vertexPathLengths.Length; i++)
        {
            vertexPathLengths[i] = r.ReadUInt16();
            if (vertexPathLengths[i] == 0)
            {
                throw r.Fail("vertex path of length 0");
            }
            // For path lengths 1 and 4 this sums 6 + (6 + 9) = 21 bytes per frame.
            pathBytes += PathBytes(vertexPathLengths[i]);
        }
        // This equality lets DecodePaths fill its array exactly, and it is the same count that
        // corner vertex indices were checked against.
        if (vertexPathLengths.Sum() != totalVertexCount)
        {
            throw r.Fail($"path lengths sum to {vertexPathLengths.Sum()}, the part header says {totalVertexCount} vertices");
        }
        // The stored size must match the computed size, so every stored frame takes exactly
        // pathBytes.
        int byteCount = r.ReadInt32();
        if (byteCount != pathBytes)
        {
            throw r.Fail($"stored frame size does not match the paths ({pathBytes})");
        }

        var frames = new PartFrame[frameCount];
        for (int f = 0; f < frameCount; f++)
        {
            // Frames the table marks as not stored have no vertex data; their two vectors are
            // still read.
            ModelVertex[]? vertices = storedFrames != null && f < storedFrames.Length && !storedFrames[f]
                ? null
                : DecodePaths(r.Take(pathBytes), vertexPathLengths, totalVertexCount);
            // The two vectors are read in argument order, left to right, directly after the
            // frame's vertex data.
            frames[f] = new PartFrame(vertices, ReadVec3(r), ReadVec3(r));
        }
        // Textures follow the last frame directly; the extras table is then read at
        // texturesOffset, not wherever the texture reads left the reader.
        var textures = ReadTextures(r);
        r.Seek(texturesOffset);
        var extras = ReadTextureExtras(r, end);
        return new ModelPart(flags, levels, vertexPathLengths.Length, vertexPathLengths, frames, textures, extras);
    }

    private static DetailLevel ReadLevel(ByteReader r, int vertexCount)
    {
        // Six bytes per corner; each corner's Vertex must index into the part's vertex count.
        var corners = new PolygonCorner[ReadCount(r, 6)];
        for (int i = 0; i < corners.Length; i++)
        {
            corners[i] = new PolygonCorner(r.ReadInt16(), r.ReadInt16(), r.ReadInt16());
            if (corners[i].Vertex < 0 || corners[i].Vertex >= vertexCount)
            {
                throw r.Fail($"corner {i} names vertex {corners[i].Vertex} of {vertexCount}");
            }
        }
        // Each polygon has a 4-byte record plus one group byte, hence five bytes per count; ten
        // polygons take 40 record bytes, then 10 group bytes.
        var polygonsAndGroups = r.Take(ReadCount(r, 5) * 4);
        var groups = r.Take(polygonsAndGroups.Length / 4); // Byte per polygon.
        var polygons = new Polygon[groups.Length];
        for (int i = 0; i < polygons.Length; i++)
        {
            // A record holds a ushort first corner, a corner count byte and one more byte that is
            // passed through to Polygon.
            ushort start = BinaryPrimitives.ReadUInt16LittleEndian(polygonsAndGroups[(4 * i)..]);
            int count = polygonsAndGroups[4 * i + 2];
            // With 10 corners, start 8 and count 3 fail because 11 exceeds 10; a count of zero is
            // rejected too.
            if (count == 0 || start + count > corners.Length)
            {
                throw r.Fail($"polygon {i} uses corners {start}..{start + count - 1} of {corners.Length}");
            }
            polygons[i] = new Polygon(
                start, count, polygonsAndGroups[4 * i + 3], groups[i] & MeshGroupMask,
                (PolygonStyle)(groups[i] & ~MeshGroupMask));
        }
        return new DetailLevel(corners, polygons);
    }

    /// <summary>Decodes one frame: per path, three shorts for the first vertex, then three
    /// signed byte deltas for each following vertex.</summary>
    private static ModelVertex[] DecodePaths(ReadOnlySpan<byte> frame, int[] pathLengths, int vertexCount)
    {
        var decoded = new ModelVertex[vertexCount];
        int position = 0;
        int vertex = 0;
        foreach (int length in pathLengths)
        {
            // Only the first vertex of a path is absolute; later ones add signed byte deltas to
            // the running values, so (100, 0, -5) followed by a delta of (-2, 3, 1) gives (98, 3,
            // -4).
            int x = BinaryPrimitives.ReadInt16LittleEndian(frame[position..]);
            int y = BinaryPrimitives.ReadInt16LittleEndian(frame[(position + 2)..]);
            int z = BinaryPrimitives.ReadInt16LittleEndian(frame[(position + 4)..]);
            position += 6;
            decoded[vertex++] = new ModelVertex(x, y, z);
            for (int i = 1; i < length; i++)
            {
                x += (sbyte)frame[position];
                y += (sbyte)frame[position + 1];
                z += (sbyte)frame[position + 2];
                decoded[vertex++] = new ModelVertex(x, y, z);
                position += 3;
            }
        }
        return decoded;
    }

    private static ModelTexture[] ReadTextures(ByteReader r)
    {
        // One byte gives up to 255 absolute texture offsets.
        var offsets = new int[r.ReadByte()];
        for (int i = 0; i < offsets.Length; i++)
        {
            offsets[i] = r.ReadInt32();
        }
        var textures = new ModelTexture[offsets.Length];
        for (int i = 0; i < textures.Length; i++)
        {
            r.Seek(offsets[i]);
            uint w = r.ReadUInt32();
            uint h = r.ReadUInt32();
            // The product is taken in ulong so large sizes cannot wrap before being compared with
            // the bytes left; each pixel is one byte.
            if ((ulong)w * h > (ulong)r.Remaining)
            {
                throw r.Fail($"texture {i} of {w} x {h} runs past the end");
            }
            textures[i] = new ModelTexture((int)w, (int)h, r.ReadBytes((int)(w * h)));
        }
        return textures;
    }

    private static IReadOnlyList<byte>[] ReadTextureExtras(ByteReader r, int end)
    {
        var offsets = new int[r.ReadByte()];
        for (int i = 0; i < offsets.Length; i++)
        {
            offsets[i] = r.ReadInt32();
        }
        // Each record runs to the next record's offset, the last one to the end of its part.
        // Offsets are checked to be contiguous.
        var records = new IReadOnlyList<byte>[offsets.Length];
        for (int i = 0; i < records.Length; i++)
        {
            int recordEnd = i + 1 < offsets.Length ? offsets[i + 1] : end;
            // The first record must start exactly where the offset table ends, and each record
            // must be nonempty and end within the buffer.
            if (offsets[i] != r.Position || recordEnd <= offsets[i] || recordEnd > r.Length)
            {
                throw r.Fail($"texture-extra record {i} at {offsets[i]}..{recordEnd} is not contiguous");
            }
            records[i] = r.ReadBytes(recordEnd - offsets[i]);
        }
        return records;
    }

    private static int ReadCount(ByteReader r, int size)
    {
        // The ulong product keeps a huge count from wrapping, so a count of 0x40000000 six-byte
        // elements is rejected unless that many bytes remain.
        uint count = r.ReadUInt32();
        if ((ulong)count * (ulong)size > (ulong)r.Remaining)
        {
            throw r.Fail($"count {count} of {size}-byte elements runs past the end");
        }
        return (int)count;
    }

    /// <summary>x, y, z as floats.</summary>
    private static Vec3 ReadVec3(ByteReader r) =>
        new(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
}
