using System.Security.Cryptography;

namespace QUAVIRA.Content.ExeTables;

/// <summary>
/// The embedded game executable, with virtual-address reads over its sections. Only the GOG
/// build is supported: its SHA-256 is checked on open and the table addresses belong to it
/// alone. Every address the game code reads via <c>mov reg,[&lt;addr&gt;]</c> is a virtual
/// address; a section maps only its file-backed part,
/// [VirtualAddress, +min(VirtualSize, SizeOfRawData)), or the raw size when VirtualSize is 0.
/// </summary>
public sealed class ExeImage
{
    /// <summary>The SHA-256 of the only supported executable, deep6.exe (GOG).</summary>
    public const string SupportedSha256 =
        "bff2964ab38c21f333486fdb6dc0319573d0a0f7756777c15df424ba124ecf6c";

    private const string Kind = "deep6.exe";
    private const uint ExpectedImageBase = 0x400000;
    private const int PeHeaderPointerAt = 60;
    private const int SectionHeaderSize = 40;

    private readonly ReadOnlyMemory<byte> _bytes;
    private readonly IReadOnlyList<Section> _sections;

    private ExeImage(ReadOnlyMemory<byte> bytes, IReadOnlyList<Section> sections)
    {
        _bytes = bytes;
        _sections = sections;
    }

    /// <exception cref="ContentFormatException">The bytes are not the supported executable, or
    /// not a PE image with the expected image base.</exception>
    public static ExeImage Open(ReadOnlyMemory<byte> exeFile)
    {
        // The hash is checked before any parsing, so every fixed table address used by the readers
        // applies only to this exact file.
        string sha = Convert.ToHexStringLower(SHA256.HashData(exeFile.Span));
        if (sha != SupportedSha256)
            throw new ContentFormatException(
                $"{Kind}: unsupported executable (SHA-256 {sha}); " +
                $"only the GOG build {SupportedSha256} is supported");

        var reader = new ByteReader(exeFile, Kind);
        // Offset 60 holds e_lfanew, the file offset of the PE header.
        reader.Seek(PeHeaderPointerAt);
        reader.Seek(reader.ReadInt32());
        // 0x00004550 is the "PE\0\0" signature read as a little-endian dword.
        if (reader.ReadUInt32() != 0x00004550) throw reader.Fail("no PE signature");

        reader.Skip(2); // machine
        var sections = reader.ReadUInt16();
        reader.Skip(12); // timestamp, symbol table, symbol count
        var optionalHeaderSize = reader.ReadUInt16();
        reader.Skip(2); // characteristics
        var optionalHeaderAt = reader.Position;
        // The 28 bytes are magic 2, linker 2, three sizes 4 each, entry point 4, base of code 4
        // and base of data 4. This puts ImageBase next, which holds in the PE32 layout.
        reader.Skip(28); // through magic, linker, sizes, entry point, base of code/data
        // Section starts are this constant plus each RVA, so a different base would shift every
        // table address.
        if (reader.ReadUInt32() != ExpectedImageBase) throw reader.Fail("image base is not 0x400000");

        // The section table follows the optional header at its declared size, not at a fixed one.
        reader.Seek(optionalHeaderAt + optionalHeaderSize);
        var parsed = new List<Section>();
        for (var i = 0; i < sections; i++)
        {
            var headerAt = reader.Position;
            reader.Skip(8); // name
            var virtualSize = reader.ReadUInt32();
            var virtualAddress = reader.ReadUInt32();
            var rawSize = reader.ReadUInt32();
            var rawAt = reader.ReadUInt32();
            // Seeking to header plus 40 skips the unread fields, whatever the reads above
            // consumed.
            reader.Seek(headerAt + SectionHeaderSize);
            // Size is capped at the raw size, so memory past the file data is never mapped. For
            // example, VirtualSize 0x3000 with raw 0x1000 maps 0x1000 bytes.
            parsed.Add(new Section(
                Start: ExpectedImageBase + virtualAddress,
                Size: Math.Min(virtualSize == 0 ? rawSize : virtualSize, rawSize),
                FileOffset: (int)rawAt));
        }

        return new ExeImage(exeFile, parsed);
    }

    /// <summary>A reader positioned at the given virtual address, over the bytes up to the end
    /// of the requested length, so a bounded read can never run past it.</summary>
    public ByteReader ReaderAt(uint virtualAddress, int length)
    {
        var at = FileOffset(virtualAddress, length);
        // Cutting the memory at at+length makes any read past the requested range fail instead of
        // returning neighbouring bytes.
        var reader = new ByteReader(_bytes[..(at + length)], Kind);
        reader.Seek(at);
        return reader;
    }

    /// <summary>The raw bytes at a virtual address.</summary>
    public ReadOnlySpan<byte> Bytes(uint virtualAddress, int length)
        => _bytes.Span.Slice(FileOffset(virtualAddress, length), length);

    private int FileOffset(uint va, int length)
    {
        // The whole range must lie inside one section. A range spanning two adjacent sections is
        // rejected.
        foreach (var section in _sections)
        {
            // Widening to long and ulong keeps va+length from wrapping near 0xFFFFFFFF.
            if (va >= section.Start && (ulong)((long)va + length) <= (ulong)section.Start + section.Size)
                return section.FileOffset + (int)(va - section.Start);
        }
        throw new ContentFormatException(
            $"{Kind}: virtual address 0x{va:X} (+{length}) lies in no section's file data");
    }

    private sealed record Section(uint Start, uint Size, int FileOffset);
}
