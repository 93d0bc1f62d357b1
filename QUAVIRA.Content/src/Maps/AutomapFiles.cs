using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using QUAVIRA.Core.Automap;

namespace QUAVIRA.Content.Maps;

/// <summary>
/// The automap's own save files, .fog and .mrk. A .fog is, per explored band, a 4-byte length
/// then a run-length stream of 2-byte codes: the top bit is the run's status, the low fifteen
/// its length; a zero code ends the band. A .mrk is, per part, a 4-byte count then that many
/// 268-byte records: x, y and colour as 4-byte integers, then a 256-byte text field.
/// </summary>
public static class AutomapFiles
{
    private const int TextBytes = 256;
    /// <summary>
    /// 12 bytes of x, y and colour, plus the 256-byte text field.
    /// </summary>
    private const int MarkerBytes = 268;
    private const ushort RunSet = 0x8000;
    private const ushort RunLength = 0x7fff;

    public static string FogName(int level) => $"lm0b{level}.fog";
    public static string MarkerName(int level) => $"lm0b{level}.mrk";

    /// <summary>Run-length encodes every part's fog bands, ready to write.</summary>
    public static byte[] Fog(LevelAutomap map)
    {
        using var stream = new MemoryStream();
        using var file = new BinaryWriter(stream);
        foreach (var part in map.Parts)
        {
            foreach (var band in part.Explored)
            {
                var runs = Compress(band);
                // Band length in bytes, two per code, counting the zero end code.
                file.Write(runs.Length * 2);
                foreach (var run in runs) file.Write(run);
            }
        }
        file.Flush();
        return stream.ToArray();
    }

    /// <summary>Restores every part's fog bands; without a file every band is cleared.</summary>
    public static void ReadFog(LevelAutomap map, byte[]? file)
    {
        var reader = file is null ? null : new ByteReader(file, "fog masks");
        // Bands are taken in the order Fog writes them: part by part, and each part's bands in
        // turn.
        foreach (var band in map.Parts.SelectMany(p => p.Explored))
        {
            if (reader is null)
            {
                Array.Clear(band);
                continue;
            }
            // An odd last byte of the band's length is read but never decoded.
            int length = reader.ReadInt32();
            var code = reader.Take(length).ToArray();
            var runs = new List<ushort>();
            runs.AddRange(Enumerable.Range(0, length / 2).Select(i =>
                BinaryPrimitives.ReadUInt16LittleEndian(code.AsSpan(2 * i))));
            // Bits past the decoded runs keep their earlier values, because the band is not
            // cleared first.
            Decompress(runs, band);
        }
    }

    /// <summary>Run-length encodes one mask, most significant bit of each byte first,
    /// starting at the mask's first bit: each code gives its run's status and length, ended
    /// by a zero code.</summary>
    public static ushort[] Compress(byte[] mask)
    {
        var runs = new List<ushort>();
        int sectors = mask.Length * 8;
        // The mask must not be empty. Taking the first bit's status as the start means the first
        // run is never empty.
        bool current = (mask[0] & 0x80) != 0;
        int length = 0;
        for (int sector = 0; sector < sectors; sector++)
        {
            bool bit = (mask[sector >> 3] & (1 << (7 - (sector & 7)))) != 0;
            if (bit != current)
            {
                // Example: mask { 0xF0 } gives codes 0x8004, 0x0004, then 0.
                runs.Add((ushort)((current ? RunSet : 0) | length));
                current = bit;
                length = 0;
            }
            length++;
        }
        // The last run is written only here, after the loop. Every run is at least one long, so a
        // zero code only marks the end.
        runs.Add((ushort)((current ? RunSet : 0) | length));
        runs.Add(0);
        return runs.ToArray();
    }

    /// <summary>Decodes run-length codes into a mask up to the first zero code or the end of
    /// the mask, whichever comes first.</summary>
    public static void Decompress(IReadOnlyList<ushort> runs, byte[] mask)
    {
        int sectors = mask.Length * 8;
        int sector = 0;
        foreach (ushort code in runs.TakeWhile(r => r != 0))
        {
            bool status = (code & RunSet) != 0;
            // Runs that reach past the mask are cut off at its end, and any codes after that
            // change nothing.
            for (int i = 0; i < (code & RunLength) && sector < sectors; i++)
            {
                byte bit = (byte)(1 << (7 - (sector & 7)));
                mask[sector >> 3] = status ? (byte)(mask[sector >> 3] | bit) : (byte)(mask[sector >> 3] & ~bit);
                sector++;
            }
        }
    }

    /// <summary>Encodes every part's markers, ready to write. A part with no markers writes a
    /// 4-byte zero.</summary>
    public static byte[] Markers(LevelAutomap map)
    {
        using var stream = new MemoryStream();
        using var file = new BinaryWriter(stream);
        foreach (var part in map.Parts)
        {
            // Empty slots are left out, so the count covers filled slots only and slot positions
            // are not kept.
            var markers = part.MarkerSlots.Where(m => m is not null).ToList();
            file.Write(markers.Count);
            foreach (var marker in markers)
            {
                file.Write(marker!.X);
                file.Write(marker.Y);
                file.Write(marker.Colour);
                // A field kept from reading is written back as it was, bytes after its terminator
                // included, so the record stays 268 bytes.
                file.Write(marker.TextField ?? TextField(marker.Text));
            }
        }
        file.Flush();
        return stream.ToArray();
    }

    /// <summary>A null-terminated 256-byte field, cut at 255 chars.</summary>
    private static byte[] TextField(string text)
    {
        var field = new byte[TextBytes];
        // Latin-1 may give fewer bytes than chars, so the byte count is taken from the bytes.
        var bytes = Encoding.Latin1.GetBytes(text);
        // At most 255 bytes are copied, so the field always ends in a zero byte.
        bytes.AsSpan(0, Math.Min(bytes.Length, TextBytes - 1)).CopyTo(field);
        return field;
    }

    /// <summary>Rebuilds every part's markers; without a file nothing is added. The text is
    /// read up to its first zero byte, and the whole field is kept with the marker.</summary>
    public static void ReadMarkers(LevelAutomap map, byte[]? file)
    {
        if (file is null) return;
        var reader = new ByteReader(file, "markers");
        foreach (var part in map.Parts)
        {
            int count = reader.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                var record = reader.Take(MarkerBytes);
                var field = record[12..];
                // With no zero byte, all 256 bytes become the text.
                int nul = field.IndexOf((byte)0);
                part.AddMarker(
                    BinaryPrimitives.ReadInt32LittleEndian(record),
                    BinaryPrimitives.ReadInt32LittleEndian(record[4..]),
                    BinaryPrimitives.ReadInt32LittleEndian(record[8..]),
                    Encoding.Latin1.GetString(nul < 0 ? field : field[..nul]),
                    field.ToArray());
            }
        }
    }
}
